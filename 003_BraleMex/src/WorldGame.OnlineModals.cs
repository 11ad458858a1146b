/*
 * Draws the online-play modal dialogs with immediate-mode GUI: the leave-room confirmation, the
 * advanced connection settings, a connection error notice and the server-disconnect dialog with
 * its reserve countdown. A coroutine that saves the rendered frame as a PNG is also included. Each
 * Draw method is meant to run on every GUI pass. It paints a full-screen dimmer, then a panel, and
 * handles its own button clicks in the same call. Clicks either change shared WorldGame fields
 * (network mode, host address, error message, reconnect flags, screen state, modal) or call
 * ConfirmLeaveRoom, CancelLeaveRoom or ReconnectOnlineMatch.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using UnityEngine.Networking;
using BraleMex.Online;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.Core;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Places the panel and buttons through OdaLayout from the reference coordinates. The
        /// buttons hand off to ConfirmLeaveRoom or CancelLeaveRoom rather than changing any state
        /// here.
        /// </summary>
        private void DrawLeaveConfirmationModal(float w, float h, float refX, float refY)
        {
            // Modal overlay
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect panel = OdaLayout.GetLeaveConfirmModalRect(refX, refY);
            GUI.Box(panel, GUIContent.none, odaModalPanel);

            AtlasGraphics.Label(new Rect(panel.x + 20, panel.y + 24, panel.width - 40, 32), "ODADAN AYRIL", odaModalTitle);
            
            var mgr = OnlineManager.Instance;
            // With no OnlineManager the player counts as a non-host and gets the shorter client
            // wording.
            bool isHost = mgr != null && mgr.IsHost;
            string desc = isHost ? "Odayı kapatırsan herkesin bağlantısı kesilir.\nAyrılmak istiyor musun?" : "Odadan ayrılmak istiyor musun?";
            AtlasGraphics.Label(new Rect(panel.x + 24, panel.y + 70, panel.width - 48, 70), desc, odaModalMsg);

            Rect ayrilBtnRect = OdaLayout.GetLeaveConfirmAyrilButtonRect(refX, refY);
            if (AtlasGraphics.Button(ayrilBtnRect, "Ayrıl", odaBtnActionCoral)) { PlayCue(GameCue.Select); ConfirmLeaveRoom(); }

            Rect vazgecBtnRect = OdaLayout.GetLeaveConfirmVazgecButtonRect(refX, refY);
            if (AtlasGraphics.Button(vazgecBtnRect, "Vazgeç", odaBackBtn)) { PlayCue(GameCue.Select); CancelLeaveRoom(); }
        }

        /// <summary>
        /// Switches between Internet and LAN mode. Only LAN mode shows the IP and port fields, and
        /// what is typed there is written straight back to the shared fields on every pass.
        /// </summary>
        private void DrawAdvancedOptionsModal(float w, float h, float refX, float refY)
        {
            // Modal overlay
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect panel = OdaLayout.GetAdvancedModalRect(refX, refY);
            GUI.Box(panel, GUIContent.none, odaModalPanel);

            AtlasGraphics.Label(new Rect(panel.x + 20, panel.y + 20, panel.width - 40, 32), "GELİŞMİŞ BAĞLANTI AYARLARI", odaModalTitle);

            // Both tabs share the panel width minus 64: a 24 left margin, a 16 gap and a 24 right
            // margin. For a 600-wide panel each tab is 268, so tab1 spans x+24 to x+292 and tab2
            // spans x+308 to x+576.
            float halfPadW = (panel.width - 64) * 0.5f;
            
            Rect tab1 = new Rect(panel.x + 24, panel.y + 70, halfPadW, 44);
            if (AtlasGraphics.Button(tab1, "İnternet (Varsayılan)", !useLocalNetworkMode ? odaTabActive : odaTabInactive)) { PlayCue(GameCue.Select); useLocalNetworkMode = false; }

            Rect tab2 = new Rect(panel.x + 40 + halfPadW, panel.y + 70, halfPadW, 44);
            if (AtlasGraphics.Button(tab2, "Yerel Ağ (LAN)", useLocalNetworkMode ? odaTabActive : odaTabInactive)) { PlayCue(GameCue.Select); useLocalNetworkMode = true; }

            if (useLocalNetworkMode)
            {
                AtlasGraphics.Label(new Rect(panel.x + 30, panel.y + 130, 120, 30), "Sunucu IP:", odaFieldLabel);
                // A null IP is shown as loopback, and because TextField returns the shown text,
                // that loopback value is then stored. Input is capped at 30 characters.
                onlineHostIp = GUI.TextField(new Rect(panel.x + 160, panel.y + 128, panel.width - 190, 36), onlineHostIp ?? "127.0.0.1", 30, odaInputName);
                
                AtlasGraphics.Label(new Rect(panel.x + 30, panel.y + 176, 120, 30), "Port:", odaFieldLabel);
                // The port text is rebuilt from the stored number on every pass. Text that fails
                // ushort parsing, such as an empty field, letters or anything above 65535, leaves
                // onlineHostPort unchanged, so the field shows the previous number again next
                // pass.
                string portStr = GUI.TextField(new Rect(panel.x + 160, panel.y + 174, 140, 36), onlineHostPort.ToString(), 6, odaInputName);
                if (ushort.TryParse(portStr, out ushort p)) {
                    onlineHostPort = p;
                }
            }
            else
            {
                AtlasGraphics.Label(new Rect(panel.x + 24, panel.y + 140, panel.width - 48, 60), "İnternet modu, Relay sunucuları üzerinden 6 haneli kod ile dünya genelinde bağlantı sağlar.", odaInfoDesc);
            }

            Rect closeBtn = new Rect(panel.x + (panel.width - 180) * 0.5f, panel.y + 280, 180, 48);
            // Closing only hides the modal, since the chosen mode and address were already stored
            // while editing.
            if (AtlasGraphics.Button(closeBtn, "Tamam", odaBackBtn)) { PlayCue(GameCue.Select); showAdvancedOptionsModal = false; }
        }

        /// <summary>
        /// Every button here dismisses the notice by clearing onlineErrorMessage. A Retry button is
        /// offered only when onlineErrorCanRetry is set and a retry action exists; otherwise a
        /// single centred OK button is shown.
        /// </summary>
        private void DrawErrorModal(float w, float h, float refX, float refY)
        {
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            float pw = 560, ph = 260;
            // The panel is centred on the screen size, not on OdaLayout; for 1920×1080 it sits at
            // (680, 410).
            Rect panel = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f, pw, ph);
            GUI.Box(panel, GUIContent.none, odaModalPanel);

            AtlasGraphics.Label(new Rect(panel.x + 20, panel.y + 22, pw - 40, 32), "BAĞLANTI BİLDİRİMİ", odaModalTitle);
            AtlasGraphics.Label(new Rect(panel.x + 24, panel.y + 64, pw - 48, 80), onlineErrorMessage, odaModalMsg);

            float btnY = panel.y + 170;
            if (onlineErrorCanRetry && onlineLastRetryAction != null)
            {
                Rect RetryBtn = new Rect(panel.x + 70, btnY, 190, 48);
                if (AtlasGraphics.Button(RetryBtn, "Tekrar Dene", odaBtnActionCoral))
                {
                    PlayCue(GameCue.Select);
                    // The message is cleared before the retry runs, so a new error the action sets
                    // synchronously is not wiped out by this click.
                    onlineErrorMessage = "";
                    onlineLastRetryAction?.Invoke();
                }

                Rect closeBtn = new Rect(panel.x + 300, btnY, 190, 48);
                if (AtlasGraphics.Button(closeBtn, "Kapat", odaBackBtn))
                {
                    PlayCue(GameCue.Select);
                    onlineErrorMessage = "";
                }
            }
            else
            {
                Rect okBtn = new Rect(panel.x + (pw - 180) * 0.5f, btnY, 180, 48);
                if (AtlasGraphics.Button(okBtn, "Tamam", odaBackBtn))
                {
                    PlayCue(GameCue.Select);
                    onlineErrorMessage = "";
                }
            }
        }

        /// <summary>
        /// Shows the lost-connection dialog. Gold accents and the orange pill mark an active
        /// reconnect; red marks an idle disconnect. The remaining reserve time comes from
        /// clientDisconnectCountdown.
        /// </summary>
        public void DrawOnlineDisconnectModal(float w, float h)
        {
            // Dimmer
            Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, 0.85f));

            float pw = 580f, ph = 310f;
            Rect panel = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f, pw, ph);
            Fill(panel, V1Theme.InsetDark);
            DrawRectOutline(panel, isReconnecting ? V1Theme.ActiveGold : V1Theme.RedTeam, 2.5f);

            // Each style is a fresh copy of a shared v1 style, so overriding size, alignment or
            // colour never alters the base style used elsewhere.
            GUIStyle headStyle = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 21, fontStyle = FontStyle.Bold };
            headStyle.normal.textColor = V1Theme.ActiveGold;
            AtlasGraphics.Label(new Rect(panel.x + 20f, panel.y + 18f, pw - 40f, 30f),
                           "SUNUCU BAĞLANTISI KESİLDİ", headStyle);

            // ── Durum Göstergesi Pill (Online / Offline) ───────────
            Rect statusPillRect = new Rect(panel.x + (pw - 200) * 0.5f, panel.y + 52, 200, 24);
            Color pillBg = isReconnecting ? new Color(0.85f, 0.55f, 0.15f, 0.35f) : new Color(0.85f, 0.20f, 0.20f, 0.35f);
            Color pillBorder = isReconnecting ? new Color(0.95f, 0.65f, 0.20f) : V1Theme.RedTeam;
            Fill(statusPillRect, pillBg);
            DrawRectOutline(statusPillRect, pillBorder, 1.2f);

            GUIStyle pillStyle = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
            pillStyle.normal.textColor = isReconnecting ? new Color(0.98f, 0.78f, 0.30f) : new Color(1f, 0.45f, 0.45f);
            AtlasGraphics.Label(statusPillRect, isReconnecting ? "● YENİDEN BAĞLANILIYOR…" : "● BAĞLANTI KESİLDİ", pillStyle);

            GUIStyle bodyStyle = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
            bodyStyle.normal.textColor = V1Theme.TextPrimary;
            string msg = "Oyun sunucusu ile bağlantı koptu.\nSlotun senin için 60 saniye boyunca rezerve tutulacaktır.";
            AtlasGraphics.Label(new Rect(panel.x + 24f, panel.y + 82f, pw - 48f, 44f), msg, bodyStyle);

            GUIStyle timerStyle = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            timerStyle.normal.textColor = V1Theme.BrassLight;
            // CeilToInt keeps a fractional remainder visible (59.1 shows 60s, 0.2 shows 1s). Max
            // stops a countdown that has run past zero from showing negative.
            int secs = Mathf.Max(0, Mathf.CeilToInt(clientDisconnectCountdown));
            AtlasGraphics.Label(new Rect(panel.x + 24f, panel.y + 128f, pw - 48f, 26f),
                           $"Kalan Rezerve Süresi: {secs}s", timerStyle);

            // The error line appears only while reconnectErrorMessage has text.
            if (!string.IsNullOrEmpty(reconnectErrorMessage))
            {
                GUIStyle errStyle = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleCenter, fontSize = 12, wordWrap = true };
                errStyle.normal.textColor = new Color(1f, 0.55f, 0.55f);
                AtlasGraphics.Label(new Rect(panel.x + 24f, panel.y + 158f, pw - 48f, 38f), reconnectErrorMessage, errStyle);
            }

            // Buttons
            float btnY = panel.y + 206f;
            // The two buttons are centred as one group: 180 + 20 + 160 = 360 wide, so in the 580
            // panel startX is panel.x + 110.
            float reconnectButtonWidth = 180f, leaveButtonWidth = 160f;
            float totalW = reconnectButtonWidth + 20f + leaveButtonWidth;
            float startX = panel.x + (pw - totalW) * 0.5f;

            Rect yeniden = new Rect(startX, btnY, reconnectButtonWidth, 50f);
            string btnText = isReconnecting ? "Bağlanılıyor…" : "Yeniden Bağlan";
            GUIStyle btnStyle = isReconnecting ? v1BtnDark : v1BtnCoral;
            // A click is only taken once the click-guard time has passed; while reconnecting the
            // button stays visible but does nothing.
            if (AtlasGraphics.Button(yeniden, btnText, btnStyle) && Time.unscaledTime >= ignoreUiClickUntil)
            {
                if (!isReconnecting)
                {
                    PlayCue(GameCue.Select);
                    ReconnectOnlineMatch();
                }
            }

            // Leaving abandons the reconnect. It advances currentReconnectAttemptId, stops the
            // running reconnect coroutine, cancels any pending OnlineManager operation and clears
            // all three online flags. It then clears both the stored session and the manager's
            // credentials, and returns to the main menu with no modal. The click guard applies
            // here as it does to the reconnect button.
            Rect cik = new Rect(startX + reconnectButtonWidth + 20f, btnY, leaveButtonWidth, 50f);
            if (AtlasGraphics.Button(cik, "Odadan Ayrıl", v1BtnDark) && Time.unscaledTime >= ignoreUiClickUntil)
            {
                PlayCue(GameCue.Select);
                currentReconnectAttemptId++;
                if (reconnectRoutine != null) { StopCoroutine(reconnectRoutine); reconnectRoutine = null; }
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                isOnlineDisconnected = false;
                isReconnecting = false;
                isOnlineMatch = false;
                OnlineSessionStorage.ClearSession();
                if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                screenState    = ScreenState.MainMenu;
                modal          = "";
            }
        }

        /// <summary>
        /// Waits for the end of the frame so rendering has finished before ReadPixels copies the
        /// whole screen into an RGB texture with no alpha and no mipmaps. It then encodes a PNG,
        /// writes it to path (File.WriteAllBytes replaces any existing file) and destroys the
        /// texture to free it.
        /// </summary>
        private IEnumerator CaptureFrameExact(string path)
        {
            yield return new WaitForEndOfFrame();
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            byte[] bytes = tex.EncodeToPNG();
            System.IO.File.WriteAllBytes(path, bytes);
            UnityEngine.Object.Destroy(tex);
        }
    }
}
