/*
 * Opens the window normally to check its cards and that the toggles are the full-internet switch
 * followed by every catalog service in catalog order. It then opens a preview window and switches
 * preview states to check what each state shows.
 */
using System.Linq;
using Xunit;
using static Lansavel.Tests.Support;

namespace Lansavel.Tests {
    public class StartTests {
        public StartTests() { Reset(); }

        [Fact]
        public void WindowShowsItsCardsAndPreviewStates() {
            OnUiThread(delegate {
                using (var window = Open(new MainWindow())) {
                    Assert.True(Shows(window, "Добавьте доступ"));
                    Assert.True(Shows(window, "Ваш доступ"));
                    Assert.True(Shows(window, "СЕРВЕР"));
                    Assert.True(Shows(window, "Доступ и настройки  +"));
                    var switches = All(window).OfType<ToggleSwitch>().Select(t => t.Text).ToArray();
                    Assert.Equal(new[] { "Весь интернет" }.Concat(RoutingCatalog.Services.Select(s => s.Name)), switches);
                    window.Close();
                }
                using (var window = new MainWindow(true)) {
                    window.SetPreviewState("connected");
                    // With idle false, Open waits only for Shown and not for the paste button to
                    // become enabled.
                    Open(window, false);
                    Assert.True(Shows(window, "●  ПОДКЛЮЧЕНО"));
                    Assert.True(Shows(window, "Вы в сети с Нырни"));
                    // The remove-access button appears only in the settings state, not in the
                    // connected one.
                    Assert.False(Shows(window, "Удалить доступ"));
                    window.SetPreviewState("settings");
                    Assert.True(Shows(window, "Удалить доступ"));
                    Assert.True(Shows(window, "Копировать SOCKS5"));
                    window.Close();
                }
            });
        }
    }
}
