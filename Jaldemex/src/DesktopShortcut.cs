/*
 * Uses WScript.Shell to point the desktop IXTERIO.lnk shortcut at the running executable. An
 * existing shortcut is replaced only when its target's file name is NEW GAMES MU.exe; any other
 * target is left alone. The new shortcut is saved under a unique staged name and then replaces the
 * old one or is moved into place. Any leftover staged file is deleted afterwards. Failures are
 * logged only, and the COM objects are released on every path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Jaldemex;

/*
 * The desktop shortcut carries the executable path, its working directory and its icon.
 * Replacement is staged; redirected folders or shortcuts are preserved.
 */
static class DesktopShortcut
{
	internal static void Ensure()
	{
		if(Program.TestMode||!OperatingSystem.IsWindows())return;
		object? shell=null,link=null;
		try
		{
			var exe=Path.GetFullPath(Environment.ProcessPath!);
			var desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			Safe(desktop);Directory.CreateDirectory(desktop);
			var shortcut=Path.Combine(desktop,"IXTERIO.lnk");Safe(shortcut);
			var wshType=Type.GetTypeFromProgID("WScript.Shell")!;
			shell=Activator.CreateInstance(wshType)!;
			dynamic wsh=shell!;
			if(File.Exists(shortcut)){link=wsh.CreateShortcut(shortcut);
				string target=((dynamic)link!).TargetPath;
				if(!Path.GetFileName(target).Equals("NEW GAMES MU.exe",StringComparison.OrdinalIgnoreCase))return;
				// The old shortcut object is released before link takes the new one, so the outer
				// finally frees only the latest object.
				Marshal.FinalReleaseComObject(link);link=null;
			}
			var staged=Path.Combine(desktop,"IXTERIO."+Guid.NewGuid().ToString("N")+".lnk");
			try
			{
				link=wsh.CreateShortcut(staged);dynamic value=link!;
				value.TargetPath=exe;value.WorkingDirectory=Path.GetDirectoryName(exe);
				value.Description="IXTERIO";value.IconLocation=exe+",0";value.Save();
				Marshal.FinalReleaseComObject(link!);link=null;
				if(File.Exists(shortcut))File.Replace(staged,shortcut,null);else File.Move(staged,shortcut);
			}
			finally{if(File.Exists(staged))File.Delete(staged);}
		}
		catch(Exception ex){HubFiles.Log(ex);}
		finally{if(link!=null)Marshal.FinalReleaseComObject(link);if(shell!=null)Marshal.FinalReleaseComObject(shell);}
	}

	static void Safe(string path)
	{
		// Walks from the path up to its root, so a reparse point on any existing ancestor, or on
		// the file itself, throws and Ensure only logs it without writing anything.
		for(var d=new DirectoryInfo(path);d!=null;d=d.Parent)
			if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)
				throw new IOException("Pasta redirecionada; atalho preservado.");
		if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)
			throw new IOException("Atalho redirecionado; preservado.");
	}
}
