/*
 * Exposes WorldGame's board, battle, banner and model state through properties, many of them test
 * hooks, and works out player colors and troop totals. It also runs a Windows in-app update.
 * StartWindowsInAppUpdate resets the shared inAppUpdate* fields and starts
 * DownloadAndApplyUpdateCoroutine. That coroutine downloads to a .part file in a local cache,
 * checks its size and SHA-256, renames it to .zip, finds the updater through
 * ResolveInstallationRoot, launches it and quits. DrawInAppUpdateModalContent reads the same
 * fields on each GUI pass to show the title, progress and a retry button. ResolveDataDirectory
 * picks the save folder from the command line and refuses QA runs that lack a test profile.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Collections;
using System.Net.WebSockets;
using System.Text;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
    bool Preview
    {
        get { return DeveloperPreview.Active; }
    }

    public int LastChangedRegion { get { return lastChangedRegion; } set { lastChangedRegion = value; } }
    public Rect BoardRect { get { return board; } set { board = value; } }
    public float Zoom { get { return zoom; } set { zoom = value; } }
    public Vector2 Pan { get { return pan; } set { pan = value; } }
    /// <summary>
    /// Reads go through EffectiveInspectedRegion but writes set only touchInspectedRegion, so a
    /// value read back after setting can differ when a mouse hover or modal also counts.
    /// </summary>
    public int HoveredRegion { get { return EffectiveInspectedRegion; } set { touchInspectedRegion = value; } }
    public int MouseHoverRegion { get { return hovered; } set { hovered = value; } }
    public int TouchInspectedRegion { get { return touchInspectedRegion; } set { touchInspectedRegion = value; } }
    /// <summary>
    /// GameplayLayout combines touch inspection, mouse hover and whether a modal is open (modal is
    /// non-empty). When the map or its region array is missing, a fixed count is passed instead of
    /// the region count.
    /// </summary>
    public int EffectiveInspectedRegion { get { return GameplayLayout.GetEffectiveInspection(touchInspectedRegion,hovered,modal!="",map!=null&&map.regions!=null?map.regions.Length:42); } }
    /// <summary>
    /// Same combination as EffectiveInspectedRegion, but the mouse region is hit-tested now against
    /// the map rect inside area instead of read from the stored hovered field.
    /// </summary>
    public int ResolveBoardInspection(bool interactive,Vector2 mousePos,Rect area)
    {
        Rect dynamicMap=MapRect(area);
        // A non-interactive call, or SuppressBoardMouse being set, passes -1 as the mouse region
        // without any hit test.
        int mouseRegion=interactive&&!SuppressBoardMouse?RegionAt(area,dynamicMap,mousePos):-1;
        return GameplayLayout.GetEffectiveInspection(touchInspectedRegion,mouseRegion,modal!="",map!=null&&map.regions!=null?map.regions.Length:42);
    }
    public float ConquestBannerUntil { get { return conquestBannerUntil; } set { conquestBannerUntil = value; } }
    public string ConquestBannerRegionName { get { return conquestBannerRegionName; } }
    public int ConquestBannerAttacker { get { return conquestBannerAttacker; } }
    public int ConquestBannerMoved { get { return conquestBannerMoved; } }
    public bool PendingConquestBanner { get { return pendingConquestBanner; } }
    public Battle CurrentBattle { get { return battle; } set { battle = value; } }
    public float BattleRevealAt
    {
        get { return battleRevealAt; }
        set { battleRevealAt = value; }
    }
    public float BattleResultUntil
    {
        get { return battleResultUntil; }
        set { battleResultUntil = value; }
    }
    /// <summary>
    /// Returns 0 outside combat-card prototype matches and for any index outside the stock array,
    /// so callers can pass any player index without their own bounds check.
    /// </summary>
    public int GetPlayerFocusStock(int playerIndex)
    {
        if (model == null || model.State == null || !model.State.isCombatCardPrototypeMatch) return 0;
        if (model.State.combatCardFocusStocks == null || playerIndex < 0 || playerIndex >= model.State.combatCardFocusStocks.Length) return 0;
        return model.State.combatCardFocusStocks[playerIndex];
    }
    public int GetPlayerPrecisionStock(int playerIndex)
    {
        if (model == null || model.State == null || !model.State.isCombatCardPrototypeMatch) return 0;
        if (model.State.combatCardPrecisionStocks == null || playerIndex < 0 || playerIndex >= model.State.combatCardPrecisionStocks.Length) return 0;
        return model.State.combatCardPrecisionStocks[playerIndex];
    }
    /// <summary>
    /// These ForTest members expose private battle, AI, timing and dice state, and call Update and
    /// ExecuteBattleRoll directly, so tests can set up a battle and step the frame logic without
    /// input.
    /// </summary>
    public float AttackerElapsedSecondsForTest { get; set; }
    public float DefenderElapsedSecondsForTest { get; set; }
    public float BattleResultUntilForTest { get { return battleResultUntil; } set { battleResultUntil = value; } }
    public Battle BattleForTest { get { return battle; } set { battle = value; } }
    public BattleFlowState BattleFlowForTest { get { return battleFlow; } set { battleFlow = value; } }
    public BraleMex.Online.OnlineBattlePrepareData ActivePrepareBattleForTest { get { return activePrepareBattle; } }
    public bool IsAwaitingDefenseForTest { get { return isAwaitingDefense; } }
    public int AiAttacksForTest { get { return aiAttacks; } }
    public float NextAiTimeForTest { get { return nextAiTime; } set { nextAiTime = value; } }
    public float BattleTimeoutAtForTest { get { return battleTimeoutAt; } set { battleTimeoutAt = value; } }
    public float TimingMeterValueForTest { get { return timingMeterValue; } set { timingMeterValue = value; } }
    public bool TimingMeterStoppedForTest { get { return timingMeterStopped; } set { timingMeterStopped = value; } }
    public int ChosenAttackDiceForTest { get { return chosenAttackDice; } set { chosenAttackDice = value; } }
    public int ChosenDefenseDiceForTest { get { return chosenDefenseDice; } set { chosenDefenseDice = value; } }
    public int BattleSourceForTest { get { return battleSource; } }
    public int BattleTargetForTest { get { return battleTarget; } }
    public void UpdateForTest() { Update(); }
    public void ExecuteBattleRollForTest() { ExecuteBattleRoll(); }
    /// <summary>
    /// With no model, the names come from Player() instead of the model. A targetRegion of 0 or
    /// below leaves the region name empty.
    /// </summary>
    public void TriggerConquestBanner(int targetRegion,int attackerPlayer,int movedTroops)
    {
        conquestBannerRegionName=model!=null&&targetRegion>0?model.Region(targetRegion).name:"";
        conquestBannerAttackerName=model!=null?model.PlayerName(attackerPlayer):Player(attackerPlayer);
        conquestBannerAttacker=attackerPlayer;
        conquestBannerMoved=movedTroops;
        float durationSeconds=4f;
        // While a modal is open, the banner details are stored but the timer is not started.
        // pendingConquestBanner marks it to be shown later and conquestBannerUntil keeps its old
        // value.
        if(modal!="")
        {
            pendingConquestBanner=true;
            return;
        }
        // Unscaled time keeps the four seconds independent of Time.timeScale. For example, a
        // trigger at unscaledTime 10 shows the banner until 14.
        conquestBannerUntil=Time.unscaledTime+durationSeconds;
        pendingConquestBanner=false;
    }
    public static string ActiveDataDirectory { get; private set; }
    public static string DataDirectoryOverride { get; set; }
    /// <summary>
    /// True only when a model exists, the current player is a bot, and no winner is set (winner
    /// below 0).
    /// </summary>
    public bool ComputerTurn { get { return model!=null && model.IsBot(model.State.player) && model.State.winner<0; } }
    public Color PaletteColor(int colorIndex)
    {
        if(colorIndex>=0 && colorIndex<PaletteColors.Length) return PaletteColors[colorIndex];
        // An index outside the palette alternates by parity. For example, 9 with a shorter palette
        // gives 9%2=1, the blue team color. In C# a negative odd index gives -1, not 0, so it also
        // picks blue.
        return colorIndex%2==0?V1Theme.RedTeam:V1Theme.BlueTeam;
    }
    /// <summary>
    /// Prefers the color index stored for the player in the match state when it is inside the
    /// palette. Otherwise it uses the player index itself, and it falls back to 0 or 1 by parity
    /// when that is out of range too. For example, p=-1 gives -1%2=-1, which is not 0, so the
    /// result is 1.
    /// </summary>
    public int PlayerColorIndex(int p)
    {
        if(model!=null && model.State!=null && model.State.playerColors!=null && p>=0 && p<model.State.playerColors.Length)
        {
            int idx=model.State.playerColors[p];
            if(idx>=0 && idx<PaletteColors.Length) return idx;
        }
        if(p<0 || p>=PaletteColors.Length) return p%2==0?0:1;
        return p;
    }
    public Color PlayerColor(int p) { return PaletteColor(PlayerColorIndex(p)); }
    /// <summary>
    /// Sums troops over the map's regions owned by p. owners and troops are indexed by region id,
    /// not by array position, so both must cover every region id. Returns 0 when the model or map
    /// is missing.
    /// </summary>
    public int PlayerTotalTroops(int p)
    {
        if (model == null || model.State == null || map == null || map.regions == null) return 0;
        int total = 0;
        for (int i = 0; i < map.regions.Length; i++)
        {
            Region r = map.regions[i];
            if (model.State.owners[r.id] == p) total += model.State.troops[r.id];
        }
        return total;
    }
public WorldModel Model
{
    get { return model; }
    set { model = value; }
}

/// <summary>
/// An empty string is the "no modal" value that the modal!="" checks in this class test for.
/// </summary>
public void ClearModal()
{
    modal = "";
}

public string ActiveMessage
{
    get { return message; }
}

public float MessageUntil
{
    get { return messageUntil; }
}

public void TriggerNotification(string text)
{
    Notify(text);
}

public int SelectedForTest
{
    get { return selected; }
    set { selected = value; }
}

public int TargetForTest
{
    get { return target; }
    set { target = value; }
}

public int AmountForTest
{
    get { return amount; }
    set { amount = value; }
}

public bool LegalChoiceForTest(int id)
{
    return LegalChoice(id);
}

    /// <summary>
    /// Lays out at fixed coordinates between x 28 and 772 and reads only the inAppUpdate* fields.
    /// It is meant to be called on every IMGUI pass, which is how the buttons detect clicks. The
    /// title text and color follow inAppUpdateState, and any state not listed falls to the generic
    /// title.
    /// </summary>
    public void DrawInAppUpdateModalContent(GUIStyle headerStyle, GUIStyle bodyStyle, GUIStyle subStyle)
    {
        string titleText;
        Color titleColor = new Color32(255, 204, 0, 255);

        switch (inAppUpdateState)
        {
            case InAppUpdateState.Downloading:
                titleText = "Güncelleme İndiriliyor";
                break;
            case InAppUpdateState.Verifying:
                titleText = "Paket Doğrulanıyor";
                break;
            case InAppUpdateState.Installing:
                titleText = "Güncelleme Hazırlanıyor";
                break;
            case InAppUpdateState.Restarting:
                titleText = "Yeniden Başlatılıyor";
                titleColor = new Color32(76, 217, 100, 255);
                break;
            case InAppUpdateState.Failed:
                titleText = "Güncelleme Başarısız";
                titleColor = V1Theme.RedTeam;
                break;
            default:
                titleText = "Güncelleme";
                break;
        }

        // Copies the style before recoloring so the caller's shared headerStyle keeps its own
        // color.
        GUIStyle renderedHeaderStyle = new GUIStyle(headerStyle);
        renderedHeaderStyle.normal.textColor = titleColor;
        AtlasGraphics.Label(new Rect(28, 90, 744, 38), titleText, renderedHeaderStyle);

        // Status Container Panel
        Rect containerRect = new Rect(28, 140, 744, 320);
        Fill(containerRect, V1Theme.InsetDark);
        DrawRectOutline(containerRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

        if (inAppUpdateState == InAppUpdateState.Failed)
        {
            GUIStyle errorTitleStyle = new GUIStyle(headerStyle);
            errorTitleStyle.normal.textColor = V1Theme.RedTeam;
            errorTitleStyle.alignment = TextAnchor.UpperCenter;
            AtlasGraphics.Label(new Rect(containerRect.x + 16, containerRect.y + 36, containerRect.width - 32, 34), "İndirme veya Kurulum Hatası", errorTitleStyle);

            GUIStyle errorBodyStyle = new GUIStyle(bodyStyle);
            errorBodyStyle.alignment = TextAnchor.MiddleCenter;
            errorBodyStyle.wordWrap = true;
            // An empty error message falls back to a generic text, so the failure panel is never
            // blank.
            string rawError = !string.IsNullOrEmpty(inAppUpdateErrorMessage) ? inAppUpdateErrorMessage : "Bilinmeyen bir hata oluştu.";
            AtlasGraphics.Label(new Rect(containerRect.x + 32, containerRect.y + 80, containerRect.width - 64, 120), "Güncelleme tamamlanamadı:\n(" + rawError + ")\n\nMevcut oyun dosyalarınız bozulmadı. Lütfen internet bağlantınızı kontrol edip tekrar deneyin.", errorBodyStyle);

            // Retry runs StartWindowsInAppUpdate again with the stored check result. That repeats
            // every check, including the refusal during an unfinished match. It downloads from
            // scratch because the coroutine deletes any old part file first.
            if (V1Button(new Rect(28, 480, 480, 54), "Tekrar Dene", v1BtnGold ?? button))
            {
                StartWindowsInAppUpdate(activeUpdateCheckResult);
            }
            if (V1Button(new Rect(524, 480, 248, 54), "Oyundan Çık", v1BtnDark ?? button))
            {
                Application.Quit();
            }
        }
        else
        {
            GUIStyle renderedBodyStyle = new GUIStyle(bodyStyle);
            renderedBodyStyle.alignment = TextAnchor.MiddleCenter;
            renderedBodyStyle.wordWrap = true;
            string text = !string.IsNullOrEmpty(inAppUpdateStatusText) ? inAppUpdateStatusText : "Lütfen bekleyin...";
            AtlasGraphics.Label(new Rect(containerRect.x + 32, containerRect.y + 40, containerRect.width - 64, 40), text, renderedBodyStyle);

            // Progress Bar Track
            Rect progressTrackRect = new Rect(containerRect.x + 48, containerRect.y + 110, containerRect.width - 96, 30);
            Fill(progressTrackRect, new Color(0.08f, 0.1f, 0.12f, 1f));
            DrawRectOutline(progressTrackRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.5f), 1f);

            // The value is clamped to 0..1. Verifying, Installing and Restarting show a full bar
            // because the download is complete, while inAppUpdateProgress keeps its last download
            // value.
            float actualProgress = Mathf.Clamp01(inAppUpdateProgress);
            if (inAppUpdateState == InAppUpdateState.Verifying || inAppUpdateState == InAppUpdateState.Installing || inAppUpdateState == InAppUpdateState.Restarting)
            {
                actualProgress = 1f;
            }

            // Progress Bar Fill
            if (actualProgress > 0.005f)
            {
                Rect fillRect = new Rect(progressTrackRect.x + 2, progressTrackRect.y + 2, (progressTrackRect.width - 4) * actualProgress, progressTrackRect.height - 4);
                Fill(fillRect, new Color32(230, 180, 34, 255));
            }

            GUIStyle progLabelStyle = new GUIStyle(bodyStyle);
            progLabelStyle.alignment = TextAnchor.MiddleCenter;
            // The percent sign comes before the rounded number. For example, 0.456 rounds to 46
            // and is shown as %46.
            AtlasGraphics.Label(progressTrackRect, string.Format("%{0}", Mathf.RoundToInt(actualProgress * 100f)), progLabelStyle);

            // Byte counts appear only while downloading and only once a positive total is known.
            // Dividing by 1048576 turns 52428800 bytes into 50.0 MB.
            if (inAppUpdateState == InAppUpdateState.Downloading && inAppUpdateTotalBytes > 0)
            {
                float dlMB = inAppUpdateDownloadedBytes / (1024f * 1024f);
                float totalMB = inAppUpdateTotalBytes / (1024f * 1024f);
                string sizeText = string.Format("{0:F1} MB / {1:F1} MB indirildi", dlMB, totalMB);
                AtlasGraphics.Label(new Rect(containerRect.x + 32, containerRect.y + 155, containerRect.width - 64, 28), sizeText, renderedBodyStyle);
            }

            AtlasGraphics.Label(new Rect(containerRect.x + 32, containerRect.y + 210, containerRect.width - 64, 50), "Güncelleme tamamlandığında oyun otomatik olarak yeni sürümle yeniden açılacaktır.", subStyle);

            if (V1Button(new Rect(28, 480, 744, 54), "Oyundan Çık", v1BtnDark ?? button))
            {
                Application.Quit();
            }
        }
    }

    /// <summary>
    /// Checks targetUrl even though the coroutine prefers packageUrl when one is set. A missing
    /// result or URL only posts a notification and leaves the update state unchanged.
    /// </summary>
    public void StartWindowsInAppUpdate(UpdateCheckResult result)
    {
        if (result == null || string.IsNullOrEmpty(result.targetUrl))
        {
            Notify("Güncelleme bağlantısı bulunamadı.");
            return;
        }

        // Refuses while the gameplay screen shows a match whose phase is not Finished. The menu
        // and finished matches pass.
        if (model != null && model.State != null && model.State.phase != Phase.Finished && screenState == ScreenState.Gameplay)
        {
            Notify("Oyun devam ederken güncelleme başlatılamaz. Lütfen maçı tamamlayın veya ana menüye dönün.");
            return;
        }

        // An earlier update coroutine is stopped first, so it no longer writes the shared progress
        // and state fields once the new run starts.
        if (inAppUpdateCoroutine != null)
        {
            StopCoroutine(inAppUpdateCoroutine);
            inAppUpdateCoroutine = null;
        }

        // All progress fields are reset before the coroutine starts, so the modal does not show
        // the previous run's error or byte counts.
        inAppUpdateState = InAppUpdateState.Downloading;
        inAppUpdateProgress = 0f;
        inAppUpdateDownloadedBytes = 0;
        inAppUpdateTotalBytes = 0;
        inAppUpdateErrorMessage = "";
        inAppUpdateStatusText = "Güncelleme indiriliyor...";
        inAppUpdateCoroutine = StartCoroutine(DownloadAndApplyUpdateCoroutine(result));
    }

    /// <summary>
    /// Searches in this order. First, the grandparent of the build folder, then its parent, each
    /// when it holds current.json plus the launcher or updater executable. Next, the build folder,
    /// grandparent and parent holding current.json alone. Then the per-user Programs install folder
    /// if it exists. Finally it returns the build folder itself.
    /// </summary>
    public static string ResolveInstallationRoot()
    {
        // Trailing separators are removed, so a baseDir returned by the final fallback has no
        // trailing separator.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        string grandParentDir = Path.GetFullPath(Path.Combine(baseDir, "..", ".."));
        if (File.Exists(Path.Combine(grandParentDir, "current.json")) &&
            (File.Exists(Path.Combine(grandParentDir, "DunyaKlasikLauncher.exe")) || File.Exists(Path.Combine(grandParentDir, "DunyaKlasikUpdater.exe"))))
        {
            return grandParentDir;
        }

        string parentDir = Path.GetFullPath(Path.Combine(baseDir, ".."));
        if (File.Exists(Path.Combine(parentDir, "current.json")))
        {
            if (File.Exists(Path.Combine(parentDir, "DunyaKlasikLauncher.exe")) || File.Exists(Path.Combine(parentDir, "DunyaKlasikUpdater.exe")))
            {
                return parentDir;
            }
        }

        if (File.Exists(Path.Combine(baseDir, "current.json")))
        {
            return baseDir;
        }
        if (File.Exists(Path.Combine(grandParentDir, "current.json")))
        {
            return grandParentDir;
        }
        if (File.Exists(Path.Combine(parentDir, "current.json")))
        {
            return parentDir;
        }
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string installedWin = Path.Combine(localAppData, "Programs", "DunyaKlasik");
        if (Directory.Exists(installedWin))
        {
            return installedWin;
        }
        return baseDir;
    }

    public System.Collections.IEnumerator DownloadAndApplyUpdateCoroutine(UpdateCheckResult result)
    {
        // packageUrl is preferred over targetUrl. The expected hash comes from packageSha256, then
        // from the Windows manifest entry, and is otherwise empty.
        string rawUrl = !string.IsNullOrEmpty(result.packageUrl) ? result.packageUrl : result.targetUrl;
        string expectedHash = !string.IsNullOrEmpty(result.packageSha256) ? result.packageSha256 : (result.manifest != null && result.manifest.windows != null ? result.manifest.windows.sha256 : "");

        // Only URLs that VersionCheckService accepts as HTTPS, or http URLs starting with the
        // loopback prefixes, pass. Anything else fails before any file is touched.
        if (!VersionCheckService.IsValidHttpsUri(rawUrl) && !rawUrl.StartsWith("http://127.0.0.1") && !rawUrl.StartsWith("http://localhost"))
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Güvenlik Uyarısı: Güncelleme bağlantısı geçerli bir HTTPS veya onaylı yerel test adresi değil.";
            yield break;
        }

        // A missing expected hash fails before downloading, so no package is used unchecked.
        if (string.IsNullOrEmpty(expectedHash))
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Güvenlik Hatası: Güncelleme sunucusu paket doğrulama kodu (SHA-256) sağlamadı.";
            yield break;
        }


        // The cache lives under the user's LocalApplicationData. Failing to create it is reported
        // in the modal instead of being thrown out of the coroutine.
        string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string cacheFolder = Path.Combine(localAppDataPath, "DunyaKlasik", "cache");
        try
        {
            if (!Directory.Exists(cacheFolder))
            {
                Directory.CreateDirectory(cacheFolder);
            }
        }
        catch (Exception err)
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Önbellek dizini oluşturulamadı: " + err.Message;
            yield break;
        }

        // Both names are keyed by remoteBuildCode, so a retry of the same build reuses them. A
        // leftover part file is deleted first, and a failure to delete is ignored.
        string partFile = Path.Combine(cacheFolder, string.Format("update-{0}.part", result.remoteBuildCode));
        string zipFile = Path.Combine(cacheFolder, string.Format("update-{0}.zip", result.remoteBuildCode));

        // Clean old part files
        if (File.Exists(partFile))
        {
            try { File.Delete(partFile); } catch { }
        }

        // The request times out after 180 seconds. DownloadHandlerFile streams the body straight
        // to the part file, and removeFileOnAbort deletes it if the request is aborted.
        using (UnityWebRequest uwr = new UnityWebRequest(rawUrl, "GET"))
        {
            uwr.timeout = 180;
            uwr.downloadHandler = new DownloadHandlerFile(partFile);
            ((DownloadHandlerFile)uwr.downloadHandler).removeFileOnAbort = true;

            var request = uwr.SendWebRequest();
            // Each frame copies progress and byte counts into the shared fields for the modal.
            // Without a server size, the total grows with the downloaded bytes. For example, at 3
            // MB downloaded with no packageSize, the total also reads 3 MB.
            while (!request.isDone)
            {
                inAppUpdateProgress = request.progress;
                inAppUpdateDownloadedBytes = (long)uwr.downloadedBytes;
                if (result.packageSize > 0)
                {
                    inAppUpdateTotalBytes = result.packageSize;
                }
                else if (inAppUpdateDownloadedBytes > inAppUpdateTotalBytes)
                {
                    inAppUpdateTotalBytes = inAppUpdateDownloadedBytes;
                }
                inAppUpdateStatusText = string.Format("Yeni sürüm indiriliyor: %{0} ({1:F1} MB)", Mathf.RoundToInt(inAppUpdateProgress * 100f), inAppUpdateDownloadedBytes / (1024f * 1024f));
                yield return null;
            }

            // Any non-success result, including a timeout, fails the update and removes the
            // partial file.
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = "İndirme başarısız oldu: " + uwr.error;
                try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                yield break;
            }
        }

        // Validate actual size precisely if available
        if (result.packageSize > 0)
        {
            FileInfo fi = new FileInfo(partFile);
            if (fi.Length != result.packageSize)
            {
                inAppUpdateState = InAppUpdateState.Failed;
                inAppUpdateErrorMessage = string.Format("Paket boyut uyuşmazlığı: İndirilen {0} bayt, beklenen {1} bayt.", fi.Length, result.packageSize);
                try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                yield break;
            }
        }

        // Yielding one frame after switching to Verifying lets the modal draw that state before
        // the synchronous hash runs on the main thread.
        inAppUpdateState = InAppUpdateState.Verifying;
        inAppUpdateStatusText = "Paket bütünlüğü (SHA-256) doğrulanıyor...";
        yield return null;

        string calculatedHash = "";
        try
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            using (FileStream fileStream = File.OpenRead(partFile))
            {
                // Each byte becomes two uppercase hex digits, giving 64 characters. The comparison
                // below ignores case, so a lowercase expected hash still matches.
                byte[] hashBytes = sha256.ComputeHash(fileStream);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                calculatedHash = sb.ToString();
            }
        }
        catch (Exception err)
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Paket doğrulanırken hata oluştu: " + err.Message;
            try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
            yield break;
        }

        if (!string.Equals(calculatedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            inAppUpdateState = InAppUpdateState.Failed;
            // Only the first 8 hex characters of each hash are shown in the message.
            inAppUpdateErrorMessage = "Paket hash eşleşmedi!\nHesaplanan: " + (calculatedHash.Length > 8 ? calculatedHash.Substring(0, 8) : calculatedHash) + "...\nBeklenen: " + (expectedHash.Length > 8 ? expectedHash.Substring(0, 8) : expectedHash) + "...";
            try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
            yield break;
        }

        // A same-named zip is replaced, and the part file gets the .zip name only after its hash
        // has matched here.
        if (File.Exists(zipFile))
        {
            try { File.Delete(zipFile); } catch { }
        }
        File.Move(partFile, zipFile);

        inAppUpdateState = InAppUpdateState.Installing;
        inAppUpdateStatusText = "Güncelleme hazırlanıyor...";
        yield return null;

        // The updater is looked for in the resolved installation root first, then in the running
        // build's own folder.
        string appRoot = ResolveInstallationRoot();
        string updaterExe = Path.Combine(appRoot, "DunyaKlasikUpdater.exe");
        if (!File.Exists(updaterExe))
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            updaterExe = Path.Combine(baseDir, "DunyaKlasikUpdater.exe");
        }

        if (!File.Exists(updaterExe))
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Güncelleyici yürütülebilir dosyası (DunyaKlasikUpdater.exe) bulunamadı. Lütfen kurulumu yenileyin.";
            yield break;
        }

        inAppUpdateState = InAppUpdateState.Restarting;
        inAppUpdateStatusText = "Güncelleme hazır. Oyun yeniden başlatılıyor...";
        // The half-second wait in Restarting lets the modal show the restart message before the
        // game quits.
        yield return new WaitForSeconds(0.5f);

        int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
        // Under the QA flags the updater is asked to relaunch the game headless with -qaPing on a
        // test profile, so a smoke test can run through the full update cycle without a window.
        bool isSmokeTest = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-qaInAppUpdate") >= 0 || System.Array.IndexOf(Environment.GetCommandLineArgs(), "-qaPing") >= 0;
        // The relaunch arguments include -testProfile, which ResolveDataDirectory accepts as the
        // test profile that QA runs require.
        string launchArg = isSmokeTest ? " --launch-args \"-batchmode -qaPing -testProfile\"" : "";

        // Paths and version are quoted, and quotes are stripped from the version so it cannot end
        // its quoted argument. For example, version 1.2 with build 57 gives --newVersion "1.2"
        // --newBuild 57.
        string updaterCommandLine = string.Format(
            "--apply-zip \"{0}\" --pid {1} --newVersion \"{2}\" --newBuild {3} --appRoot \"{4}\"{5}",
            zipFile,
            currentPid,
            (result.remoteVersion ?? "").Replace("\"", ""),
            result.remoteBuildCode,
            appRoot,
            launchArg
        );

        bool startedSuccessfully = false;
        try
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = updaterExe,
                Arguments = updaterCommandLine,
                WorkingDirectory = appRoot,
                UseShellExecute = true
            };
            // Process.Start may return null when no new process is created, and that is treated as
            // failure below. An exception is caught and reported in the modal.
            startedSuccessfully = System.Diagnostics.Process.Start(psi) != null;
        }
        catch (Exception err)
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Güncelleyici başlatılamadı: " + err.Message;
            yield break;
        }

        // Only after the updater has started are preferences written, with errors ignored, and the
        // game quits. Otherwise the modal switches to the failure panel with retry.
        if (startedSuccessfully)
        {
            try
            {
                // Save preferences before exiting
                PreferencesFile.Write(preferencesPath, preferences);
            }
            catch { }
            Application.Quit();
        }
        else
        {
            inAppUpdateState = InAppUpdateState.Failed;
            inAppUpdateErrorMessage = "Güncelleyici süreci oluşturulamadı.";
        }
    }

    /// <summary>
    /// Builds a fresh model and match on the given map with the given or default preferences. It
    /// clears hover and touch inspection to -1 and defaults the save path under the working
    /// directory's Temp folder. It also marks updates as up to date and sets skipFreshCheckForTest.
    /// </summary>
    public void InitializeForTest(WorldMap testMap,GamePreferences testPreferences=null,string testSavePath=null)
    {
        map=testMap;
        preferences=testPreferences??new GamePreferences();
        model=new WorldModel(map,null);
        model.NewMatch(true,true);
        hovered=-1;
        touchInspectedRegion=-1;
        savePath=testSavePath??Path.Combine(Directory.GetCurrentDirectory(),"Temp","QA-TestUIUX","world-match-v3.json");
        mandatoryUpdateState=MandatoryUpdateState.UpToDate;
        skipFreshCheckForTest=true;
    }

    /// <summary>
    /// Any non-null argument starting with -qa in any case counts. For example, -QAPing returns
    /// true and a null array returns false.
    /// </summary>
    public static bool HasQaFlags(string[] args)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] != null && args[i].StartsWith("-qa", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// -profile wins over everything. It needs a following argument that is non-empty and does not
    /// start with "-", otherwise it throws. That path is made absolute and created. Next,
    /// -testProfile uses Temp/TestProfile under the working directory. QA flags with neither option
    /// throw, so QA runs never get the fallback. For example, ["-qaPing","-testProfile"] returns
    /// Temp/TestProfile, while ["-qaPing"] throws.
    /// </summary>
    public static string ResolveDataDirectory(string[] args, string fallback)
    {
        bool isQaRun = HasQaFlags(args);
        if (args != null)
        {
            int profileIndex = System.Array.IndexOf(args, "-profile");
            if (profileIndex >= 0)
            {
                if (profileIndex + 1 < args.Length && !string.IsNullOrEmpty(args[profileIndex + 1]) && !args[profileIndex + 1].StartsWith("-"))
                {
                    string customPath = Path.GetFullPath(args[profileIndex + 1]);
                    Directory.CreateDirectory(customPath);
                    return customPath;
                }
                else
                {
                    throw new InvalidOperationException("Geçersiz -profile argümanı. Bir klasör yolu belirtilmelidir.");
                }
            }

            int testProfileIndex = System.Array.IndexOf(args, "-testProfile");
            if (testProfileIndex >= 0)
            {
                string testPath = Path.Combine(Directory.GetCurrentDirectory(), "Temp", "TestProfile");
                Directory.CreateDirectory(testPath);
                return testPath;
            }
        }

        if (isQaRun)
        {
            throw new InvalidOperationException("QA komutları ayrı bir test profili gerektirir (-profile <dizin> veya -testProfile). Kullanıcı kayıt dizinine erişim engellendi.");
        }

        return fallback;
    }

}
}
