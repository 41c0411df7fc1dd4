/*
 * Drives the Warnings singleton through a recording IWarningUI. It checks slot assignment, repeat
 * showing without audio, and that a dismissed warning stays hidden until its timeout passes.
 */
using EasyCore;
using Xunit;

namespace EasyCockpit.Tests
{
    public class WarningsTests
    {
        /// <summary>
        /// Records each show or hide call as one string, so the whole order of calls can be
        /// compared at once.
        /// </summary>
        private class Buttons : IWarningUI
        {
            public readonly List<string> Shown = new List<string>();

            public void ShowInteractiveWarning(uint slotIndex, string warningText, string audioFile)
            {
                Shown.Add(slotIndex + " " + warningText + " " + audioFile);
            }

            public void HideWarning(uint slotIndex)
            {
                Shown.Add(slotIndex + " hidden");
            }
        }

        [Fact]
        public void ADismissedWarningComesBackAfterItsTimeoutAndACategoryKeepsItsSlot()
        {
            var buttons = new Buttons();
            Warnings warnings = Warnings.Instance();
            // The singleton may hold warnings from earlier use, so all slots are cleared before
            // the UI is attached.
            for (uint slot = 0; slot < Warnings.NoOfSlots; slot++)
            {
                warnings.ClearWarningSlot(slot);
            }
            warnings.WarningUI = buttons;

            warnings.AddWarning("Switch Fuel", WarningCategory.FUEL_CATEGORY, 7, 300, "SwitchFuelTank");
            warnings.AddWarning("Terrain", WarningCategory.TERRAIN_CATEGORY, 7, 300, "Terrain");
            warnings.AddWarning("Terrain", WarningCategory.TERRAIN_CATEGORY, 7, 300, "Terrain");
            // Fuel takes slot 0 and terrain slot 1. Adding terrain again reuses slot 1 and shows
            // it with an empty audio file.
            Assert.Equal(new[] { "0 Switch Fuel SwitchFuelTank", "1 Terrain Terrain", "1 Terrain " }, buttons.Shown);

            // The tap on the button.
            warnings.ClearWarningSlot(1);
            // Right after the clear, adding terrain again shows nothing. The sleep outlasts the
            // 300 given, and the next add shows it again with audio.
            warnings.AddWarning("Terrain", WarningCategory.TERRAIN_CATEGORY, 7, 300, "Terrain");
            Thread.Sleep(400);
            warnings.AddWarning("Terrain", WarningCategory.TERRAIN_CATEGORY, 7, 300, "Terrain");
            Assert.Equal(new[] { "1 hidden", "1 Terrain Terrain" }, buttons.Shown.Skip(3));

            // Removing both warnings and detaching the UI leaves the singleton clean for later
            // tests.
            warnings.RemoveWarning(WarningCategory.TERRAIN_CATEGORY, 7);
            warnings.RemoveWarning(WarningCategory.FUEL_CATEGORY, 7);
            warnings.WarningUI = null;
        }
    }
}
