/*
 * Developer capture tool, created after scene load only when DeveloperPreview.Active is true.
 * Start waits for the splash screen and a short real-time delay, finds the WorldGame, and opens
 * one preview chosen by command-line flags. Unless -holdPreview is given, it then saves a
 * screenshot to the path after -proof and quits; it exits with code 2 when that path is missing.
 * In review mode, Update maps F1–F12 to review panels, and F12 quits in every mode. On quit, the
 * model's State is written as JSON to the path after -proofState.
 */
using UnityEngine;
using System;
using System.Collections;
using System.IO;
using UnityEngine.Rendering;

namespace BraleMex
{
    public class CardPreviewCapture : MonoBehaviour
    {
        WorldModel testedModel;
        WorldGame testedGame;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (DeveloperPreview.Active)
            {
                new GameObject("Developer preview capture").AddComponent<CardPreviewCapture>();
            }
        }
        IEnumerator Start()
        {
            yield return null;
            while (!SplashScreen.isFinished) { yield return null; }
            yield return new WaitForSecondsRealtime(0.4f);
            var game = UnityEngine.Object.FindFirstObjectByType<WorldGame>();
            testedGame = game;
            var arguments = Environment.GetCommandLineArgs();
            // Flags are tested in this order and only the first match applies. Review mode comes
            // from DeveloperPreview.Review, and when nothing matches the card preview is shown.
            if (Array.IndexOf(arguments, "-menuPreview") >= 0)
            {
                game.screenState = ScreenState.MainMenu;
                game.ClearModal();
            }
            else if (Array.IndexOf(arguments, "-setupPreview") >= 0)
            {
                game.screenState = ScreenState.Setup;
                game.ClearModal();
            }
            else if (Array.IndexOf(arguments, "-gameplayPreview") >= 0) { game.ReviewPanel(9); }
            else if (DeveloperPreview.Review) { game.ReviewPanel(9); }
            else if (Array.IndexOf(arguments, "-historyPreview") >= 0) { game.PreviewHistory(); }
            else if (Array.IndexOf(arguments, "-forecastPreview") >= 0) { game.PreviewForecast(); }
            else if (Array.IndexOf(arguments, "-incomePreview") >= 0) { game.PreviewIncome(); }
            else if (Array.IndexOf(arguments, "-battlePreview") >= 0) { game.PreviewBattle(); }
            else { game.PreviewCards(); }
            // Kept so that OnApplicationQuit still has a model when testedGame is gone.
            testedModel = game.Model;
            if (Array.IndexOf(arguments, "-holdPreview") >= 0)
            {
                yield break;
            }
            // Lets the chosen preview finish rendering before the screenshot.
            yield return new WaitForEndOfFrame();
            var proof = Array.IndexOf(arguments, "-proof");
            if (proof < 0 || proof + 1 >= arguments.Length)
            {
                Application.Quit(2);
                yield break;
            }
            // The full path gives a bare file name its folder, the working directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(arguments[proof + 1])));
            ScreenCapture.CaptureScreenshot(arguments[proof + 1]);
            // CaptureScreenshot finishes in a later frame, so quitting is delayed to let the file
            // be written.
            yield return new WaitForSecondsRealtime(0.6f);
            Application.Quit(0);
        }
        void Update()
        {
            if (DeveloperPreview.Review && testedGame != null)
            {
                // F1..F12 map to panels 1..12 through KeyCode.F1 + key, which relies on the F-key
                // codes being consecutive.
                for (int key = 0; key < 12; key++)
                {
                    if (Input.GetKeyDown(KeyCode.F1 + key))
                    {
                        testedGame.ReviewPanel(key + 1);
                    }
                }
            }
            if (Input.GetKeyDown(KeyCode.F12))
            {
                // Called directly so the state file is also written when quitting from this key.
                OnApplicationQuit();
                Application.Quit();
            }
        }
        void OnApplicationQuit()
        {
            if (testedGame != null)
            {
                testedModel = testedGame.Model;
            }
            string[] arguments = Environment.GetCommandLineArgs();
            int proofStateIndex = Array.IndexOf(arguments, "-proofState");
            // Without -proofState and a value after it, nothing is written.
            if (testedModel != null && proofStateIndex >= 0 && proofStateIndex + 1 < arguments.Length)
            {
                File.WriteAllText(arguments[proofStateIndex + 1], JsonUtility.ToJson(testedModel.State, true));
            }
        }
    }
}
