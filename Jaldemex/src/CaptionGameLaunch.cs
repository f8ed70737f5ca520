/*
 * Starts the game in two stages. Start relaunches the current executable elevated with the runas
 * verb and a hidden window, passing a caption flag, the full root path and the manifest SHA-256
 * from the launch evidence. The constructor takes the same root and hash. Once shown, the
 * invisible form opens the installed launch, requires a game slot, starts a title watcher and a
 * 250 ms refresh timer, and then starts the game. A two-minute cancellation source bounds the
 * awaited steps, and any failure is logged, shown to the user and closes the form.
 */
using IxteRio.Updater;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Jaldemex;

sealed class CaptionGameLaunch:Form
{
	readonly System.Windows.Forms.Timer timer=new(){Interval=250};
	/// <summary>
	/// The two minutes count from construction: afterwards the token cancels pending launch steps
	/// and the next timer tick closes the form.
	/// </summary>
	readonly CancellationTokenSource lifetime=new(TimeSpan.FromMinutes(2));
	IDisposable? captions;

	internal static void Start(UpdateResult result,string root)
	{
		if(result is not{Ready:true,LaunchEvidence:{} evidence})throw new IOException("Conclua a instalação.");
		var psi=new ProcessStartInfo(Environment.ProcessPath!)
		{
			UseShellExecute=true,Verb="runas",WorkingDirectory=AppContext.BaseDirectory,
			WindowStyle=ProcessWindowStyle.Hidden
		};
		psi.ArgumentList.Add("--start-ixterio-caption");
		psi.ArgumentList.Add(Path.GetFullPath(root));
		psi.ArgumentList.Add(evidence.ManifestSha256);
		// The handle is disposed straight away, so the caller never waits on the elevated process.
		using var process=Process.Start(psi)??throw new IOException("Não foi possível abrir o jogo.");
	}

	internal CaptionGameLaunch(string root,string manifestHash)
	{
		ShowInTaskbar=false;
		FormBorderStyle=FormBorderStyle.None;
		// Zero opacity, a 1x1 size and an off-screen location keep the form hidden while its Shown
		// handler runs the launch.
		Opacity=0;
		Size=new(1,1);
		StartPosition=FormStartPosition.Manual;
		Location=new(-32000,-32000);
		timer.Tick+=(_,_)=>
		{
			if(lifetime.IsCancellationRequested){Close();return;}
			IxteRioWindowTitle.Refresh(root);
		};
		Shown+=async(_,_)=>
		{
			try
			{
				var result=await ClientUpdater.OpenInstalledLaunch(root,HubFiles.Resource("ixterio.pem"),manifestHash,lifetime.Token);
				GameInstances.RequireSlot(root,"ixterio");
				captions=IxteRioWindowTitle.Watch(()=>root);
				timer.Start();
				using var process=await IxteRio.LaunchGate.StarterGate.StartGameAsync(result,root,lifetime.Token);
			}
			catch(Exception ex)
			{
				HubFiles.Log(ex);
				MessageBox.Show("Não foi possível abrir o jogo.\n"+ex.Message,"IXTERIO");
				Close();
			}
		};
	}

	protected override void Dispose(bool disposing)
	{
		if(disposing){timer.Dispose();captions?.Dispose();lifetime.Dispose();}
		base.Dispose(disposing);
	}
}
