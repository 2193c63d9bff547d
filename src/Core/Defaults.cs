/*
 * Holds two static lookup tables that map a name to a pair of small integers: a category code and
 * a value code. Apps is keyed by executable file name, and Sites is keyed by a display name. Both
 * tables use OrdinalIgnoreCase, so a lookup of "Code.EXE" finds "code.exe". Matching is on the
 * whole key only, so "GitHub Gist" does not match "GitHub". The entries are written with indexer
 * syntax, so a repeated key, or two keys that differ only by case, quietly keeps the later value
 * instead of throwing.
 */
namespace Hourglass.Core;

/// <summary>
/// Static class, so both dictionaries are built once, when the type is first used. The fields are
/// readonly, but that only fixes the reference: any caller can still add, change or remove entries.
/// </summary>
public static class Defaults
{
    /// <summary>
    /// The six category codes are the consecutive integers 0 to 5. Entries store the raw int, so
    /// changing one of these values changes what every entry in that group reports.
    /// </summary>
    const int W = 0, C = 1, B = 2,
              E = 3, G = 4, U = 5;
    /// <summary>
    /// The three value codes are 0 to 2. Every category is paired with one fixed value code across
    /// both tables: W with P, C, B and U with N, and E and G with D. A new entry that breaks this
    /// pairing would be the only exception in the data.
    /// </summary>
    const int N = 0, P = 1, D = 2;

    // Built-in apps and sites: category + productivity.
    public static readonly Dictionary<string, (int Category, int Value)> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["code.exe"] = (W, P), ["devenv.exe"] = (W, P), ["cursor.exe"] = (W, P), ["rider64.exe"] = (W, P),
        ["idea64.exe"] = (W, P), ["pycharm64.exe"] = (W, P), ["phpstorm64.exe"] = (W, P), ["webstorm64.exe"] = (W, P),
        ["studio64.exe"] = (W, P), ["sublime_text.exe"] = (W, P), ["notepad++.exe"] = (W, P), ["windowsterminal.exe"] = (W, P),
        ["cmd.exe"] = (W, P), ["powershell.exe"] = (W, P), ["pwsh.exe"] = (W, P), ["conhost.exe"] = (W, P), ["mintty.exe"] = (W, P),
        ["winword.exe"] = (W, P), ["excel.exe"] = (W, P), ["powerpnt.exe"] = (W, P), ["onenote.exe"] = (W, P),
        ["msaccess.exe"] = (W, P), ["mspub.exe"] = (W, P), ["soffice.bin"] = (W, P), ["acrobat.exe"] = (W, P), ["acrord32.exe"] = (W, P),
        ["notion.exe"] = (W, P), ["obsidian.exe"] = (W, P), ["figma.exe"] = (W, P), ["photoshop.exe"] = (W, P),
        ["illustrator.exe"] = (W, P), ["indesign.exe"] = (W, P), ["blender.exe"] = (W, P),
        ["gitkraken.exe"] = (W, P), ["githubdesktop.exe"] = (W, P), ["postman.exe"] = (W, P), ["docker desktop.exe"] = (W, P),
        ["dbeaver.exe"] = (W, P), ["heidisql.exe"] = (W, P), ["mysqlworkbench.exe"] = (W, P), ["ssms.exe"] = (W, P),
        ["filezilla.exe"] = (W, P), ["winscp.exe"] = (W, P), ["putty.exe"] = (W, P),
        ["claude.exe"] = (W, P), ["chatgpt.exe"] = (W, P), ["qbw.exe"] = (W, P), ["tally.exe"] = (W, P), ["mstsc.exe"] = (W, P),
        ["outlook.exe"] = (C, N), ["olk.exe"] = (C, N), ["hxoutlook.exe"] = (C, N), ["thunderbird.exe"] = (C, N),
        ["ms-teams.exe"] = (C, N), ["teams.exe"] = (C, N), ["slack.exe"] = (C, N), ["zoom.exe"] = (C, N), ["skype.exe"] = (C, N),
        ["whatsapp.exe"] = (C, N), ["whatsapp.root.exe"] = (C, N), ["telegram.exe"] = (C, N), ["signal.exe"] = (C, N),
        ["discord.exe"] = (C, N), ["cliq.exe"] = (C, N), ["webex.exe"] = (C, N),
        ["chrome.exe"] = (B, N), ["msedge.exe"] = (B, N), ["firefox.exe"] = (B, N), ["brave.exe"] = (B, N), ["opera.exe"] = (B, N),
        ["vivaldi.exe"] = (B, N), ["arc.exe"] = (B, N), ["chromium.exe"] = (B, N), ["librewolf.exe"] = (B, N), ["waterfox.exe"] = (B, N),
        ["zen.exe"] = (B, N), ["iexplore.exe"] = (B, N),
        ["vlc.exe"] = (E, D), ["spotify.exe"] = (E, D), ["mpc-hc64.exe"] = (E, D), ["mpc-be64.exe"] = (E, D), ["mpv.exe"] = (E, D),
        ["potplayermini64.exe"] = (E, D), ["wmplayer.exe"] = (E, D), ["video.ui.exe"] = (E, D), ["microsoft.media.player.exe"] = (E, D),
        ["netflix.exe"] = (E, D), ["itunes.exe"] = (E, D), ["applemusic.exe"] = (E, D), ["primevideo.exe"] = (E, D),
        ["kodi.exe"] = (E, D), ["plex.exe"] = (E, D),
        ["steam.exe"] = (G, D), ["steamwebhelper.exe"] = (G, D), ["epicgameslauncher.exe"] = (G, D), ["battle.net.exe"] = (G, D),
        ["riotclientux.exe"] = (G, D), ["leagueclientux.exe"] = (G, D), ["valorant-win64-shipping.exe"] = (G, D),
        ["cs2.exe"] = (G, D), ["dota2.exe"] = (G, D), ["minecraft.windows.exe"] = (G, D), ["gta5.exe"] = (G, D),
        ["fortniteclient-win64-shipping.exe"] = (G, D), ["robloxplayerbeta.exe"] = (G, D),
        ["xboxpcapp.exe"] = (G, D), ["galaxyclient.exe"] = (G, D), ["solitaire.exe"] = (G, D),
        ["explorer.exe"] = (U, N), ["notepad.exe"] = (U, N), ["calculatorapp.exe"] = (U, N), ["calc.exe"] = (U, N),
        ["taskmgr.exe"] = (U, N), ["systemsettings.exe"] = (U, N), ["snippingtool.exe"] = (U, N), ["screenclippinghost.exe"] = (U, N),
        ["mspaint.exe"] = (U, N), ["photos.exe"] = (U, N), ["searchhost.exe"] = (U, N), ["searchapp.exe"] = (U, N),
        ["startmenuexperiencehost.exe"] = (U, N), ["shellexperiencehost.exe"] = (U, N), ["applicationframehost.exe"] = (U, N),
        ["7zfm.exe"] = (U, N), ["winrar.exe"] = (U, N), ["control.exe"] = (U, N), ["mmc.exe"] = (U, N), ["regedit.exe"] = (U, N),
        ["keepass.exe"] = (U, N), ["keepassxc.exe"] = (U, N), ["1password.exe"] = (U, N), ["bitwarden.exe"] = (U, N),
        ["msiexec.exe"] = (U, N),
        ["hourglass.exe"] = (U, N), ["pulse.exe"] = (U, N), ["uplink.exe"] = (U, N), ["volt.exe"] = (U, N),
        ["spindle.exe"] = (U, N), ["trawl.exe"] = (U, N), ["qbittorrent.exe"] = (U, N), ["everything.exe"] = (U, N),
        ["powertoys.settings.exe"] = (U, N),
    };

    /// <summary>
    /// Sites uses only four of the six categories (W, C, B and E), with no G or U entries.
    /// Single-character keys such as "X" match only the exact name "x" or "X".
    /// </summary>
    public static readonly Dictionary<string, (int Category, int Value)> Sites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GitHub"] = (W, P), ["GitLab"] = (W, P), ["Stack Overflow"] = (W, P), ["Google Docs"] = (W, P), ["Google Sheets"] = (W, P),
        ["Google Slides"] = (W, P), ["Google Drive"] = (W, P), ["Google Calendar"] = (W, P), ["Notion"] = (W, P), ["Figma"] = (W, P),
        ["Canva"] = (W, P), ["ChatGPT"] = (W, P), ["Claude"] = (W, P), ["Gemini"] = (W, P), ["Jira"] = (W, P),
        ["Confluence"] = (W, P), ["Trello"] = (W, P), ["Asana"] = (W, P), ["QuickBooks"] = (W, P), ["Zoho"] = (W, P), ["AWS"] = (W, P),
        ["Microsoft 365"] = (W, P), ["MDN Web Docs"] = (W, P), ["Dropbox"] = (W, P),
        ["Amazon Seller Central"] = (W, P), ["ShipStation"] = (W, P),
        ["Gmail"] = (C, N), ["Outlook"] = (C, N), ["Zoho Mail"] = (C, N), ["WhatsApp"] = (C, N), ["Telegram"] = (C, N),
        ["Slack"] = (C, N), ["Microsoft Teams"] = (C, N), ["Google Meet"] = (C, N), ["Zoom"] = (C, N), ["Discord"] = (C, N),
        ["Messenger"] = (C, N), ["Zoho Cliq"] = (C, N), ["LinkedIn"] = (C, N),
        ["Google Search"] = (B, N), ["Google"] = (B, N), ["Bing"] = (B, N), ["DuckDuckGo"] = (B, N), ["Wikipedia"] = (B, N),
        ["Google Maps"] = (B, N), ["New tab"] = (B, N), ["Amazon"] = (B, N), ["Flipkart"] = (B, N),
        ["YouTube"] = (E, D), ["Netflix"] = (E, D), ["Prime Video"] = (E, D), ["JioHotstar"] = (E, D), ["Hotstar"] = (E, D),
        ["Disney+"] = (E, D), ["Spotify"] = (E, D), ["Twitch"] = (E, D), ["Facebook"] = (E, D), ["Instagram"] = (E, D),
        ["X"] = (E, D), ["Reddit"] = (E, D), ["Pinterest"] = (E, D), ["TikTok"] = (E, D), ["9GAG"] = (E, D), ["IMDb"] = (E, D),
        ["SonyLIV"] = (E, D), ["ZEE5"] = (E, D), ["Cricbuzz"] = (E, D), ["ESPNcricinfo"] = (E, D),
    };
}
