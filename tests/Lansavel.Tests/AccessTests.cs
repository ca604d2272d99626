/*
 * Drives access-link handling end to end against the feed stub that Support starts. It covers
 * adding a link through the window, what the window shows on success and on each kind of bad link,
 * and how AccessStore keeps the link between runs. Window tests run on the shared UI thread
 * through OnUiThread and poll with Until, while the store checks call AccessStore directly. Each
 * test begins with Reset, so nothing an earlier test saved is visible here.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Lansavel.Tests.Support;

namespace Lansavel.Tests {
    public class AccessTests {
        public AccessTests() { Reset(); }

        [Fact]
        public void AddedLinkListsServersAndIsRestoredOnNextStart() {
            var link = Link("demo");
            OnUiThread(delegate {
                using (var window = Open(new MainWindow())) {
                    // AddLink returns only once the saved-access status is visible and the paste
                    // button is enabled again, so the assertions below see a finished load.
                    AddLink(window, link, "Доступ сохранён · ссылка скрыта");
                    Assert.Equal(new[] { "Нидерланды · основной", "Германия · резерв" }, All(window).OfType<DarkComboBox>().Single().Items.Cast<Node>().Select(n => n.Name));
                    Assert.Contains(All(window).OfType<Label>(), l => l.Text.StartsWith("Действует до 31.12.2030") || l.Text.StartsWith("Действует до 30.12.2030"));
                    window.Close();
                }
                // A second window proves the link was persisted: it reads the saved access when
                // shown, and Until waits for both servers to reappear in the combo box.
                using (var window = Open(new MainWindow())) {
                    Until(window, () => All(window).OfType<DarkComboBox>().Single().Items.Count == 2, "the saved access to load");
                    Assert.True(Shows(window, "Доступ сохранён · ссылка скрыта"));
                    Assert.True(Shows(window, "Обновить"));
                    window.Close();
                }
            });
            // Removal asks for confirmation in a modal box; behind it, ClearAccess deletes the file.
            var store = new AccessStore();
            // The store returns exactly the link the window saved; after Clear, Read gives null
            // and the Lansavel data folder holds no file at all.
            Assert.Equal(link, store.Read());
            store.Clear();
            Assert.Null(store.Read());
            Assert.Empty(Directory.GetFiles(Path.Combine(Data, "Lansavel")));
        }

        [Fact]
        public void BadLinksShowTheirMessageAndKeepTheWindowUsable() {
            OnUiThread(delegate {
                using (var window = Open(new MainWindow())) {
                    // All failures run in one window in turn, each AddLink waiting for its own
                    // message, so every failure must leave the window ready to take the next link.
                    AddLink(window, "", "Вставьте ссылку доступа из личного кабинета.");
                    AddLink(window, "http://localhost/demo", "Ссылка доступа должна начинаться с https://. Скопируйте её из личного кабинета.");
                    AddLink(window, Link("unknown"), "Сервер не выдал подписку по этой ссылке. Проверьте её в личном кабинете.");
                    AddLink(window, Link("broken"), "Подписка повреждена. Обновите ссылку в личном кабинете.");
                    AddLink(window, Link("empty"), "В подписке нет доступных серверов.");
                    Assert.True(Shows(window, "●  НУЖНО ВНИМАНИЕ"));
                    Assert.True(Find<Button>(window, "Добавить").Enabled);
                    Assert.Empty(All(window).OfType<DarkComboBox>().Single().Items);
                    window.Close();
                }
            });
            // None of the rejected links reached the store.
            Assert.Null(new AccessStore().Read());
        }

        [Fact]
        public void StaleTicketDoesNotWriteAndSavedLinkIsEncrypted() {
            var store = new AccessStore();
            // A ticket taken before CancelPending is stale: Save with it returns false and writes
            // nothing, while Save with a fresh ticket succeeds.
            var stale = store.Ticket();
            store.CancelPending();
            Assert.False(store.Save("https://localhost/old", stale));
            Assert.Null(store.Read());
            Assert.True(store.Save("https://localhost/current", store.Ticket()));
            Assert.Equal("https://localhost/current", store.Read());
            var stored = File.ReadAllBytes(Path.Combine(Data, "Lansavel", "access.bin"));
            // The host must not appear in the file's bytes read as UTF-8, so the link is not
            // stored as readable text.
            Assert.DoesNotContain("localhost", Encoding.UTF8.GetString(stored));
        }
    }
}
