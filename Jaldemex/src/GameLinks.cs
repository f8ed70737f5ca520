/*
 * Maps each supported game and action to a portal URL, and holds a page script that opens a
 * registration form.
 */
namespace Jaldemex;

internal static class GameLinks
{
    /// <summary>
    /// Clears any timer left by an earlier injection and tries once immediately. It then retries
    /// every 100 ms until the register button under a visible #auth host has an onclick handler and
    /// is clicked, giving up after 200 attempts, about 20 seconds.
    /// </summary>
    internal const string RegisterPokemonScript = """
        (()=>{
          clearInterval(window.__newGamesRegisterTimer);
          let attempts=0;
          const choose=()=>{
            const host=document.querySelector('#auth'),button=host?.querySelector('[data-auth="register"]');
            if(host&&!host.hidden&&typeof button?.onclick==='function'){
              button.click();clearInterval(window.__newGamesRegisterTimer);return true;
            }
            if(++attempts>=200)clearInterval(window.__newGamesRegisterTimer);
            return false;
          };
          if(!choose())window.__newGamesRegisterTimer=setInterval(choose,100);
        })();
        """;

    /// <summary>
    /// Any game or action outside these cases throws InvalidDataException; pokemon sends both
    /// actions to the same page.
    /// </summary>
    internal static string For(string game, string action) => game switch
    {
        "ixterio" => action switch
        {
            "register" => "https://portal.example/registration/",
            "shop" => "https://portal.example/donate/",
            _ => throw new InvalidDataException("Atalho de jogo desconhecido."),
        },
        "titan" => action switch
        {
            "register" => "https://portal.example/mobile/?auth=register",
            "shop" => "https://portal.example/mobile/donate/",
            _ => throw new InvalidDataException("Atalho de jogo desconhecido."),
        },
        "pokemon" => action switch
        {
            "register" => "https://monsters.example/",
            "shop" => "https://monsters.example/",
            _ => throw new InvalidDataException("Atalho de jogo desconhecido."),
        },
        _ => throw new InvalidDataException("Atalho de jogo desconhecido."),
    };
}
