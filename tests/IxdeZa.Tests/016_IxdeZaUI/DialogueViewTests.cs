/*
 * Checks the dialogue view: lines type themselves out, presses finish and then advance them, and
 * choices run their callbacks. Each test builds a fresh view through View. It then drives the view
 * with ShowLine, Press, MoveHighlight and label clicks, and checks the Advanced event, the History
 * entries and which choice callbacks ran. View resets the engine loop and starts fault watching
 * before the view exists, so each test can end with AssertNoFaults.
 */
using System.Collections.Generic;
using IxdeZa.UI;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.UI
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters here because View
    /// resets the shared engine loop.
    /// </summary>
    [Collection("UnityEngine")]
    public sealed class DialogueViewTests
    {
        static IxdeZaUiDialogueView View()
        {
            EngineLoop.Reset();
            UiTestKit.WatchFaults();
            // The view is parented to a plain canvas object built with RectTransform and Canvas,
            // so no scene setup is needed.
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            return IxdeZaUiDialogueView.Create(canvas.transform);
        }

        [Fact]
        public void ALineWritesOutAndAPressFinishesItThenAdvances()
        {
            IxdeZaUiDialogueView view = View();
            int advanced = 0;
            view.Advanced += () => advanced++;
            view.SetSpeaker("Elder Bao");

            view.ShowLine("The harvest will not wait for us.");
            Assert.True(view.IsWriting);
            // After three frames the line is still typing, so the following press, not elapsed
            // time, is what completes it.
            EngineLoop.RunFrames(3);
            Assert.True(view.IsWriting);
            // The first press only completes the typing and leaves the advance count at 0. A
            // second press is needed to raise Advanced.
            view.Press();
            Assert.False(view.IsWriting);
            Assert.Equal(0, advanced);
            view.Press();

            Assert.Equal(1, advanced);
            // Each history entry pairs the speaker set earlier with the line as "speaker: line".
            Assert.Equal(new[] { "Elder Bao: The harvest will not wait for us." }, view.History);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void ChoicesAreChosenByHighlightOrByClickingTheirPlate()
        {
            IxdeZaUiDialogueView view = View();
            var chosen = new List<string>();
            // With instant set to true, the line is fully shown at once, so choices can be offered
            // without pressing through the typing first.
            view.ShowLine("Will you help?", instant: true);
            view.SetChoices(new[]
            {
                new IxdeZaDialogueChoice("Accept the request", IxdeZaDialogueChoiceKind.Quest, () => chosen.Add("accept")),
                new IxdeZaDialogueChoice("Trade", IxdeZaDialogueChoiceKind.Trade, () => chosen.Add("trade")),
                new IxdeZaDialogueChoice("Goodbye", IxdeZaDialogueChoiceKind.Leave, () => chosen.Add("leave")),
            });

            // Moving by -1 is expected to land on index 2, the last of the three choices. The
            // Press that follows runs the "Goodbye" callback.
            view.MoveHighlight(-1);
            Assert.Equal(2, view.Highlight);
            view.Press();
            UiTestKit.ClickLabel(view, "Trade");

            // The order shows that the highlighted choice ran first and the clicked plate second.
            Assert.Equal(new[] { "leave", "trade" }, chosen);
            // MarkGlyph is static and can be asked about a kind, Commit, that none of the choices
            // above uses.
            Assert.Equal("!", IxdeZaUiDialogueView.MarkGlyph(IxdeZaDialogueChoiceKind.Commit));
            UiTestKit.AssertNoFaults();
        }
    }
}
