using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Of four items, only those with https links on localhost:18443 are expected to show; the item
    /// on another host and the plain http one are dropped.
    /// </summary>
    const string News = "{'server':{'state':'online','players':42},'news':["
        + "{'title':'Открытие сервера','published_at':'2026-12-01T12:00:00Z','url':'https://localhost:18443/ru/news/opening'},"
        + "{'title':'Чужой сайт','published_at':'2026-12-02T12:00:00Z','url':'https://evil.example/ru/news/x'},"
        + "{'title':'Без шифрования','published_at':'2026-12-03T12:00:00Z','url':'http://localhost:18443/news/plain'},"
        + "{'title':'Обновление','published_at':'2026-12-04T12:00:00Z','url':'https://localhost:18443/news/update'}]}";

    static void Feed(Site site, string json)
    {
        // Portal adds checked_at to the "server" object, so every feed written here has one.
        Launcher.Write(site.FeedFile, json.Replace('\'', '"'));
    }

    static void Refresh(Window window)
    {
        // Posted rather than invoked; the returned task is discarded, and tests wait on the labels
        // instead.
        window.Post(() => Launcher.Call("RefreshSiteAsync", window.Form));
    }

    [Fact]
    public void WindowOpensWithCoverAndButtons()
    {
        using (Window window = new Window())
        {
            Assert.Equal("Torririo — Interlude ×10", window.Run(() => window.Form.Text));
            Assert.Equal("Полная проверка", window.Text("verify"));
            Assert.Equal("Обновить и играть", window.Text("play"));
            Assert.Equal("Выбрать…", window.Text("browse"));
            Assert.NotNull(Launcher.Get<Image>(window.Form, "cover"));
        }
    }

    [Fact]
    public void StatusAndNewsComeFromTheSiteFeed()
    {
        using (Site site = new Site())
        {
            Feed(site, News);
            using (Window window = new Window())
            {
                // The first load runs after the form appears, so the status is polled.
                Launcher.WaitUntil(() => window.Text("serverStatus") == "● В сети");
                Assert.Equal("Игроков онлайн 42", window.Text("serverDetails"));
                Assert.StartsWith("Проверено ", window.Text("serverChecked"));
                LinkLabel[] titles = Launcher.Get<LinkLabel[]>(window.Form, "newsTitles");
                Label[] dates = Launcher.Get<Label[]>(window.Form, "newsDates");
                Assert.Equal(new[] { "Открытие сервера", "Обновление" },
                    window.Run(() => titles.Where(title => title.Visible).Select(title => title.Text).ToArray()));
                // dates[1] belongs to the second item shown, the fourth in the feed, and is
                // written day.month.year.
                Assert.Equal("04.12.2026", window.Run(() => dates[1].Text));

                // This feed has no news key, so the empty-news text is expected.
                Feed(site, "{'server':{'state':'maintenance','maintenance':'Перезапуск в 12:00'}}");
                Refresh(window);
                Launcher.WaitUntil(() => window.Text("serverStatus") == "● Техработы");
                Assert.Equal("Перезапуск в 12:00", window.Text("serverDetails"));
                Assert.Equal("На сайте пока нет новостей", window.Text("newsEmpty"));

                Feed(site, "{'server':{'state':'beta'}}");
                Refresh(window);
                Launcher.WaitUntil(() => window.Text("serverStatus") == "Статус уточняется");

                // A missing feed makes Portal answer 404, which only marks the check as not
                // refreshed.
                File.Delete(site.FeedFile);
                Refresh(window);
                Launcher.WaitUntil(() => window.Text("serverChecked") == "Данные не обновились");
            }
        }
        // Nothing listens on 18443 once the Site is disposed, so this window gets no data at all.
        using (Window window = new Window())
        {
            Launcher.WaitUntil(() => window.Text("serverStatus") == "Нет данных");
            Assert.Equal("Сайт временно не отвечает", window.Text("serverDetails"));
            Assert.Equal("Новости временно недоступны", window.Text("newsEmpty"));
        }
    }

    [Fact]
    public void NewsLinksHoldTheirAddressAndReportWhenTheBrowserFails()
    {
        using (Site site = new Site())
        using (Window window = new Window())
        {
            Feed(site, News);
            Refresh(window);
            LinkLabel title = Launcher.Get<LinkLabel[]>(window.Form, "newsTitles")[0];
            Launcher.WaitUntil(() => window.Run(() => title.Visible));
            Assert.Equal(new Uri("https://localhost:18443/ru/news/opening"), window.Run(() => title.Tag));
            // The "all news" link is expected at /ru/news on the same host.
            LinkLabel all = window.Run(() => title.Parent.Controls.OfType<LinkLabel>().Single(link => link.Text == "Все новости ↗"));
            Assert.Equal(new Uri("https://localhost:18443/ru/news"), window.Run(() => all.Tag));

            // With title as the target, Call reaches the protected LinkLabel.OnLinkClicked, which
            // raises LinkClicked to the launcher's handler. It is posted because that handler
            // opens a message box.
            window.Post(() => Launcher.Call("OnLinkClicked", title, new LinkLabelLinkClickedEventArgs(title.Links[0])));
            Assert.Equal("Не удалось открыть новость в браузере.", window.Dialog());
        }
    }

    static void Folder(Window window, string folder)
    {
        window.Post(() => window.Control<TextBox>("folder").Text = folder);
    }

    [Fact]
    public void FullCheckRestoresTheClientAndCountsTheFiles()
    {
        using (Site site = new Site())
        using (Window window = new Window())
        {
            // An empty folder gives a message box and also leaves the same text on the status
            // line.
            Folder(window, "");
            window.Click("verify");
            Assert.Equal("Выберите папку клиента.", window.Dialog());
            Assert.Equal("Выберите папку клиента.", window.Text("status"));

            Folder(window, site.Client);
            window.Click("verify");
            Launcher.WaitUntil(() => window.Text("status").StartsWith("Проверено"));
            // The counter reads restored over checked: 3 of the 3 published files.
            Assert.Equal("Проверено 3  ·  Восстановлено 3", window.Text("status"));
            Assert.Equal("3 / 3", window.Text("counter"));
            Assert.True(File.Exists(Path.Combine(site.Client, "maps", "giran.unr")));
        }
    }

    [Fact]
    public void UpdateAndPlayStartsTheClientThroughTheTunnel()
    {
        using (Site site = new Site())
        using (Window window = new Window())
        {
            Folder(window, site.Client);
            // An earlier test's tunnel may still hold 2106 and 7777.
            Launcher.WaitForTunnelPorts();
            window.Click("play");
            string log = Path.Combine(site.Client, "system", "L2.log");
            Launcher.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            Assert.Equal(new[] { "2106 login", "7777 game" }, File.ReadAllLines(log));
            Assert.Equal("Игра запущена. Оставьте лаунчер открытым для TLS-соединения.", window.Text("status"));

            // Closing while the game is connected asks first, and Dialog closes the question
            // without confirming, so the form stays open.
            window.Post(window.Form.Close);
            Assert.Equal("Если закрыть лаунчер, игра отключится. Закрыть?", window.Dialog());
            Assert.True(window.Run(() => window.Form.Visible));
            object tunnel = Launcher.Get<object>(window.Form, "tunnel");
            // L2 holds its game connection for about 4 seconds. Waiting for InUse to go false lets
            // Dispose close the window after that.
            Launcher.WaitUntil(() => !(bool)tunnel.GetType().GetProperty("InUse", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tunnel));
        }
    }

    [Fact]
    public void CancelOrClosingStopsTheCheck()
    {
        using (Site site = new Site())
        using (Window window = new Window())
        {
            Folder(window, site.Client);
            // Both clicks run in one UI action, so the cancel lands before the check can finish.
            window.Post(() => { window.Control<Button>("verify").PerformClick(); window.Control<Button>("cancel").PerformClick(); });
            Launcher.WaitUntil(() => window.Text("status") == "Проверка отменена.");
            Assert.True(window.Run(() => window.Control<Button>("verify").Enabled && window.Control<Button>("play").Enabled));

            // Closing during a check is expected to cancel it but keep the window open.
            window.Post(() => { window.Control<Button>("verify").PerformClick(); window.Form.Close(); });
            Launcher.WaitUntil(() => window.Run(() => window.Control<Button>("verify").Enabled));
            Assert.Equal("Проверка отменена.", window.Text("status"));
            Assert.True(window.Run(() => window.Form.Visible));
        }
    }

    [Fact]
    public void TheClientFolderIsRememberedUnlessTheClientStandsBesideTheLauncher()
    {
        using (Site site = new Site())
        {
            using (Window window = new Window())
            {
                // Picking the system subfolder is expected to resolve to the client root after the
                // check.
                Folder(window, Path.Combine(site.Client, "system"));
                window.Click("verify");
                Launcher.WaitUntil(() => window.Text("status").StartsWith("Проверено"));
                Assert.Equal(site.Client, window.Text("folder"));
            }
            // The folder is saved under XDG_DATA_HOME, which the static constructor pointed at a
            // temporary folder.
            string saved = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Torririo", "client.txt");
            Assert.Equal(site.Client, File.ReadAllText(saved).Trim());
            using (Window window = new Window())
                Assert.Equal(site.Client, window.Text("folder"));

            string beside = Path.Combine(Launcher.Here, "system");
            // A system/L2.exe beside the launcher wins over the saved folder; the finally block
            // removes it so later tests see the saved one again.
            Launcher.Write(Path.Combine(beside, "L2.exe"), "client beside the launcher");
            try
            {
                using (Window window = new Window())
                    Assert.Equal(Path.GetFullPath(Launcher.Here).TrimEnd('/'), window.Text("folder"));
            }
            finally { Directory.Delete(beside, true); }
        }
    }

    [Fact]
    public void TunnelErrorsReachTheStatusLine()
    {
        using (Site site = new Site())
        using (Window window = new Window())
        {
            Folder(window, site.Client);
            TcpListener other = new TcpListener(IPAddress.Parse("127.0.0.42"), 2106);
            other.Start();
            window.Click("play");
            Assert.Equal("Не удалось открыть защищённое соединение. Закройте другой экземпляр лаунчера и повторите.", window.Dialog());
            other.Stop();

            Launcher.WaitForTunnelPorts();
            window.Click("play");
            string log = Path.Combine(site.Client, "system", "L2.log");
            Launcher.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            site.Dispose();
            // A game server whose certificate is not for the tunnel's host.
            TcpListener untrusted = new TcpListener(IPAddress.Loopback, 22106);
            untrusted.Start();
            // Accepts a single connection; its handshake fails when the launcher rejects the
            // certificate, and that exception stays inside the task.
            Task.Run(() =>
            {
                using (TcpClient client = untrusted.AcceptTcpClient())
                using (SslStream tls = new SslStream(client.GetStream()))
                    tls.AuthenticateAsServer(new X509Certificate2(Path.Combine(Launcher.Here, "ca.pfx"), ""));
            });
            // The test itself plays the game client and opens the tunnel port, which makes the
            // launcher connect to 22106.
            using (TcpClient game = new TcpClient("127.0.0.42", 2106))
                Launcher.WaitUntil(() => window.Text("status") == "Не удалось установить TLS-соединение с Torririo.");
            untrusted.Stop();
        }
    }
}
