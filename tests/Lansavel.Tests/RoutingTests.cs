/*
 * Checks the routing choice between the whole internet and chosen services, both through the
 * window's toggles and through RoutingSelection directly, including its saved routing.json. The
 * window test closes and reopens the window to show that the choice is restored from disk. The
 * selection test edits the file by hand to see how Load handles an unknown id and broken JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Lansavel.Tests.Support;

namespace Lansavel.Tests {
    public class RoutingTests {
        public RoutingTests() { Reset(); }

        [Fact]
        public void ServiceChoiceTurnsFullOffAndSurvivesRestart() {
            OnUiThread(delegate {
                using (var window = Open(new MainWindow())) {
                    // Switching on one service turns the full-internet switch off at once, because
                    // the two choices exclude each other.
                    Find<ToggleSwitch>(window, "YouTube").Checked = true;
                    Assert.False(Find<ToggleSwitch>(window, "Весь интернет").Checked);
                    Assert.True(Shows(window, "ВЫБРАННЫЕ СЕРВИСЫ"));
                    window.Close();
                }
                using (var window = Open(new MainWindow())) {
                    Assert.True(Find<ToggleSwitch>(window, "YouTube").Checked);
                    Assert.False(Find<ToggleSwitch>(window, "Весь интернет").Checked);
                    // Clearing the last service leaves nothing selected, so the window shows a
                    // hint and disables connecting.
                    Find<ToggleSwitch>(window, "YouTube").Checked = false;
                    Assert.True(Shows(window, "Выберите весь интернет или хотя бы один сервис."));
                    Assert.False(Find<Button>(window, "Подключиться").Enabled);
                    window.Close();
                }
            });
        }

        [Fact]
        public void SelectionRulesAndItsFile() {
            var selection = new RoutingSelection();
            Assert.True(selection.Full);
            selection.Set("discord", true);
            selection.Set("x", true);
            Assert.False(selection.Full);
            // Copy is independent of the original: turning full back on empties the original's
            // services, while the snapshot keeps discord and x.
            var snapshot = selection.Copy();
            selection.Set("full", true);
            Assert.Empty(selection.Services);
            Assert.Equal(new[] { "discord", "x" }, snapshot.Services.OrderBy(id => id));
            // An id that is not in the catalog is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => selection.Set("telegram", true));

            snapshot.Save();
            var file = Path.Combine(Config, "Lansavel", "routing.json");
            // After x is renamed to an unknown id in the file, Load drops that id and keeps
            // discord; after the file is truncated, Load falls back to the default full selection
            // with no services.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"x\"", "\"gone\""));
            var loaded = RoutingSelection.Load();
            Assert.False(loaded.Full);
            Assert.Equal(new[] { "discord" }, loaded.Services);
            File.WriteAllText(file, "{\"full\": fal");
            loaded = RoutingSelection.Load();
            Assert.True(loaded.Full);
            Assert.Empty(loaded.Services);
        }
    }
}
