/*
 * Opens the ability look panel on a bare canvas and, for the Element, Flight and Impact rows,
 * clicks each row's arrows a full cycle forward and then back. It checks that every value appears
 * once, that the cycle returns to the start, and that going back retraces the values in reverse.
 * Every click is followed by one engine frame before the value is read.
 */
using System.Linq;
using IxdeZa.UI.FormulaEditor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class AbilityVfxStylePanelTests
    {
        [Fact]
        public void TheSkillLookStepsOnceRoundEveryElementFlightAndImpactBothWays()
        {
            EngineLoop.Reset();
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            AbilityVfxStylePanel panel = AbilityVfxStylePanel.Create((RectTransform)canvas.transform, false);
            panel.Open(null, null);

            // Each count is the number of distinct values that row is expected to cycle through.
            foreach (var (row, count) in new[] { ("Element", 11), ("Flight", 4), ("Impact", 3) })
            {
                string first = Step(panel, row, 0);
                var forward = Enumerable.Range(0, count).Select(_ => Step(panel, row, 3)).ToList();
                var back = Enumerable.Range(0, count).Select(_ => Step(panel, row, 1)).ToList();

                Assert.Equal(count, forward.Distinct().Count());
                Assert.Equal(first, forward[count - 1]);
                Assert.Equal(forward.Take(count - 1).Reverse().Append(first), back);
            }
        }

        /// <summary>Clicks the row's button at <paramref name="child"/> (1 ‹, 3 ›; 0 none) and reads its value.</summary>
        static string Step(Component panel, string row, int child)
        {
            Transform line = panel.GetComponentsInChildren<Text>(false).First(t => t.text == row).transform.parent;
            if (child > 0) line.GetChild(child).GetComponent<Button>().onClick.Invoke();
            EngineLoop.RunFrame();
            // The row is looked up again after the frame, so the value is read from the line the
            // panel now shows.
            line = panel.GetComponentsInChildren<Text>(false).First(t => t.text == row).transform.parent;
            return line.GetChild(2).GetComponent<Text>().text;
        }
    }
}
