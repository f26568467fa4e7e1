using System;
using System.Collections.Generic;
using BelviFen.Replay.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The replay debug screen (CommandReplayUI) in a scene built in code, with the game as its
    /// replay handler. Typed lines are the user's clicks and typing: load PATH, next, goto N,
    /// cancel, snapshot, quit.
    /// </summary>
    public class ReplayUi
    {
        const int SETTLE_FRAMES = 2;

        public readonly CommandReplayUI screen;
        public readonly Game game;

        public static int Run()
        {
            var ui = new ReplayUi();
            string info2 = "";
            // The first pass, with no line, shows the screen as it starts.
            for (string line = ""; line != null && line != "quit"; line = Console.ReadLine()?.Trim())
            {
                ui.Do(line);
                foreach (string text in ui.Settle()) Console.WriteLine(text);
                // The second text stays on the screen; it is printed when it changes.
                if (ui.screen.infoDisplay2.text != info2) Console.WriteLine(info2 = ui.screen.infoDisplay2.text);
            }
            return 0;
        }

        public ReplayUi()
        {
            var handler = new GameObject("Game");
            game = handler.AddComponent<Game>();
            screen = new GameObject("CommandReplayUI").AddComponent<CommandReplayUI>();
            screen.replayHandlerGameObject = handler;
            screen.loadReplayGroup = Widget<CanvasGroup>("LoadReplayGroup");
            screen.pathInputField = Widget<TMP_InputField>("PathInputField");
            screen.loadButton = Widget<Button>("LoadButton");
            screen.playbackGroup = Widget<CanvasGroup>("PlaybackGroup");
            screen.nextFrameButton = Widget<Button>("NextFrameButton");
            screen.goToFrameButton = Widget<Button>("GoToFrameButton");
            screen.frameInputField = Widget<TMP_InputField>("FrameInputField");
            screen.cancelAdvanceButton = Widget<Button>("CancelAdvanceButton");
            screen.saveSnapshotButton = Widget<Button>("SaveSnapshotButton");
            screen.enableChecksumTracingToggle = Widget<Toggle>("EnableChecksumTracingToggle");
            screen.enableChecksumTracingText = Widget<TMP_Text>("EnableChecksumTracingText");
            screen.infoDisplay = Widget<TextMeshProUGUI>("InfoDisplay");
            screen.infoDisplay2 = Widget<TextMeshProUGUI>("InfoDisplay2");
            screen.eventSystem = Widget<EventSystem>("EventSystem");
        }

        static T Widget<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

        /// <summary>
        /// One typed line as the user's typing and clicks on the screen.
        /// </summary>
        public void Do(string line)
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts.Length > 0 ? parts[0] : "")
            {
                case "load":
                    Type(screen.pathInputField, screen.loadReplayGroup, arg);
                    Click(screen.loadButton, screen.loadReplayGroup);
                    break;
                case "next": Click(screen.nextFrameButton, screen.playbackGroup); break;
                case "goto":
                    Type(screen.frameInputField, screen.playbackGroup, arg);
                    Click(screen.goToFrameButton, screen.playbackGroup);
                    break;
                case "cancel": Click(screen.cancelAdvanceButton, screen.playbackGroup); break;
                case "snapshot": Click(screen.saveSnapshotButton, screen.playbackGroup); break;
            }
        }

        /// <summary>
        /// Runs frames until the info text has not changed for SETTLE_FRAMES frames; returns each
        /// info text shown on the way.
        /// </summary>
        public List<string> Settle()
        {
            var shown = new List<string>();
            for (int same = 0; same < SETTLE_FRAMES; )
            {
                PlayerLoop.RunFrame();
                string text = screen.infoDisplay.text;
                if (shown.Count > 0 && shown[shown.Count - 1] == text) same++;
                else
                {
                    shown.Add(text);
                    same = 0;
                }
            }
            return shown;
        }

        // The user can only reach a widget that is shown and interactable. After loading, the
        // screen destroys its EventSystem; clicks then come through the game's own.
        static bool Usable(Selectable widget, CanvasGroup group) => group.gameObject.activeSelf && group.interactable && widget.interactable;

        static void Type(TMP_InputField field, CanvasGroup group, string text)
        {
            if (Usable(field, group)) field.text = text;
        }

        // As in Unity, an exception in a click listener is logged and the screen goes on.
        static void Click(Button button, CanvasGroup group)
        {
            if (!Usable(button, group)) return;
            try
            {
                button.onClick.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
