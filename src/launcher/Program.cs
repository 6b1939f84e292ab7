/*
 * A Windows Forms launcher that shows server status and news from a site feed and keeps a client
 * folder matching a signed file list before starting the game. The constructor builds a
 * fixed-pixel layout and wires events. RunAsync runs one check at a time, coordinated through the
 * shared `operation` token source, and moves UpdateAsync onto a worker thread whose progress is
 * marshalled back to the UI. UpdateAsync verifies the manifest's RSA signature, checks each entry
 * by size and SHA-256, and re-downloads mismatches by hash through RestoreAsync. Every relative
 * path passes through Resolve before it touches disk. A command-line mode runs the same full check
 * without a window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class IxreRo : Form
{
    /// <summary>
    /// Hex big-endian modulus of the RSA public key that verifies the manifest signature. FromHex
    /// converts it on each verification, and it is paired with exponent 65537.
    /// </summary>
    static string Modulus =
        "8B26ABEC58E3892D0DB78D5FC3576A8A95FAC82B658672948697F316711EDE0295379B065262AE4C413C4AAEF155395BE89207EC8B37EDC1C92C7B73FF5EE065485F14AD2464C9B640C3637CA8E6CE96ABF3A7274F9341D217B7B236AA8CF38CB86372F6AE90A121BD45EBA90080DA1AF8DCC85ADEFF01AB2DD1C026BF4D9D79F5486AEE566BD24744A2589B0F4C0890F8607E06F7B95BED1B2FA664F7A38F6D7500803C174FD1294DEDB1B730CB416983B00D0160931ABB1285710005AD0FAAF6BD171094158C8FE3344C20959DDAF5CC4AB13A8BB512E6FDB0598EA474053EC67AE62714DEBDBEF22E316D98F97DADF2979F4729B9F2F45F9D61C9400CA6CA2C5952420ACBE33C2C5E8D3ADE9064E4B29BE6C3CF772ED5BD18F3F6E70E6F07A99F1E0EA437EEEB73CCC7F051791B4672D1BA8A1F78431EAB60ED2AF00D43704AEBDF1FFFAD76CC450D29E22E27401E9A8163E3A66B40C03C76269A4EECD1B41190418FEA08893C70FB1438A7677AB8CEF10EA855FC0BCF7B0C9A83E71FABC3";
    /// <summary>
    /// Upper bound for any manifest entry's declared size, 512 MiB = 536,870,912 bytes.
    /// </summary>
    const long MaxFileBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Base URI for manifest and file downloads, overridable through an environment variable.
    /// Relative names resolve against it, so "manifest-v2.json" becomes
    /// .../launcher/manifest-v2.json. If the value lacks a trailing slash, its last segment is
    /// replaced instead. The two site URIs below use absolute paths, so they keep only its scheme
    /// and host.
    /// </summary>
    static readonly Uri Feed = new Uri(Environment.GetEnvironmentVariable("TORRIRIO_FEED") ?? "https://game-portal.example/launcher/");
    static readonly Uri NewsFeed = new Uri(Feed, "/ru/launcher-feed");
    static readonly Uri SiteNews = new Uri(Feed, "/ru/news");
    /// <summary>
    /// One client is shared by all requests. With redirects off, any 3xx response fails
    /// EnsureSuccessStatusCode. With decompression off, the byte limits in CopyLimitedAsync count
    /// the raw body. Body reads get their own timeout there.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None
    }) { Timeout = TimeSpan.FromMinutes(3) };
    /// <summary>
    /// Per-user file whose first line remembers the last client folder.
    /// </summary>
    static readonly string Settings = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Torririo",
        "client.txt");
    static readonly Color WindowColor = Color.FromArgb(20, 22, 37);
    static readonly Color PanelColor = Color.FromArgb(27, 30, 45);
    static readonly Color InputColor = Color.FromArgb(17, 19, 33);
    static readonly Color LineColor = Color.FromArgb(54, 58, 80);
    static readonly Color TextColor = Color.FromArgb(249, 244, 232);
    static readonly Color MutedColor = Color.FromArgb(195, 198, 214);
    static readonly Color Gold = Color.FromArgb(241, 205, 137);
    static readonly Color Success = Color.FromArgb(148, 214, 171);
    static readonly Color Alert = Color.FromArgb(255, 171, 148);

    readonly TextBox folder;
    readonly Button browse, play, verify, cancel;
    readonly Label status, counter;
    readonly Panel bar;
    readonly Label serverStatus, serverDetails, serverChecked, newsEmpty;
    readonly LinkLabel[] newsTitles;
    readonly Label[] newsDates;
    readonly ToolTip tips;
    /// <summary>
    /// Cancelled when the form closes, so a site refresh still in flight stops without touching
    /// disposed controls.
    /// </summary>
    readonly CancellationTokenSource siteCancellation;
    readonly System.Windows.Forms.Timer siteTimer;
    /// <summary>
    /// Non-null only while RunAsync is running. The Cancel button and FormClosing use it to request
    /// cancellation.
    /// </summary>
    CancellationTokenSource operation;
    /// <summary>
    /// Created on the first launch and then reused for later launches. Disposed when the form
    /// closes.
    /// </summary>
    TorririoGameTunnel tunnel;
    Image cover;
    /// <summary>
    /// refreshingSite stops the timer and Shown handlers from overlapping. loadedSite keeps earlier
    /// data visible when a later refresh fails.
    /// </summary>
    bool refreshingSite, loadedSite;
    /// <summary>
    /// Progress numbers written by the progress callback and read by the bar's Paint handler.
    /// </summary>
    int completed, total;

    [STAThread]
    static int Main(string[] args)
    {
        // Limits ServicePointManager connections to TLS 1.2, which on .NET Framework also governs
        // HttpClient.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Headless mode: "--verify-update <folder>" runs a full check with progress discarded,
        // prints counts, and returns 0 on success or 1 with the error message.
        if (args.Length == 2 && args[0] == "--verify-update")
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the printed message is the meaningful one.
                UpdateResult result = UpdateAsync(args[1], true, delegate { }, CancellationToken.None)
                    .GetAwaiter().GetResult();
                Console.WriteLine("checked={0}; restored={1}; missing=0; settings={2}",
                    result.Checked, result.Restored, result.SettingsKept);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new IxreRo());
        return 0;
    }

    IxreRo()
    {
        folder = new TextBox { BorderStyle = BorderStyle.None, BackColor = InputColor, ForeColor = TextColor };
        browse = MakeButton("Выбрать…", false);
        play = MakeButton("Обновить и играть", true);
        verify = MakeButton("Полная проверка", false);
        cancel = MakeButton("Отменить", false);
        status = new Label { ForeColor = MutedColor, AutoEllipsis = true };
        counter = new Label { ForeColor = MutedColor, TextAlign = ContentAlignment.MiddleRight };
        bar = new Panel { BackColor = LineColor, AccessibleName = "Ход проверки" };
        serverStatus = new Label { ForeColor = MutedColor, AutoEllipsis = true };
        serverDetails = new Label { ForeColor = MutedColor, AutoEllipsis = true };
        serverChecked = new Label { ForeColor = MutedColor, TextAlign = ContentAlignment.MiddleRight };
        newsEmpty = new Label { ForeColor = MutedColor, AutoEllipsis = true };
        newsTitles = new LinkLabel[3];
        newsDates = new Label[3];
        tips = new ToolTip();
        siteCancellation = new CancellationTokenSource();
        siteTimer = new System.Windows.Forms.Timer { Interval = 60000 };

        Text = "Torririo — Interlude ×10";
        ClientSize = new Size(900, 699);
        MinimumSize = new Size(730, 737);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = WindowColor;
        ForeColor = TextColor;
        DoubleBuffered = true;

        // Reuses the executable's own icon for the window. The FormClosed handler disposes it.
        Icon applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (applicationIcon != null) Icon = applicationIcon;
        // The embedded cover is copied into a new Bitmap because an Image from FromStream needs
        // its stream kept open. The copy lets the resource stream be closed here.
        using (Stream coverStream = typeof(IxreRo).Assembly.GetManifestResourceStream("Torririo.Cover"))
            if (coverStream != null)
                using (Image source = Image.FromStream(coverStream)) cover = new Bitmap(source);
        // Cleanup when the form closes. Cancelling siteCancellation makes any pending
        // RefreshSiteAsync return early instead of writing to disposed labels.
        FormClosed += delegate
        {
            siteTimer.Dispose();
            siteCancellation.Cancel();
            siteCancellation.Dispose();
            tips.Dispose();
            if (applicationIcon != null) applicationIcon.Dispose();
            if (tunnel != null) tunnel.Dispose();
            if (cover != null) cover.Dispose();
        };

        // Layout uses absolute pixels in a 900-wide client area. Panels are 852 wide at x = 24 and
        // stretch horizontally through Anchor.
        Panel header = MakePanel(22, 150);
        header.Paint += DrawCover;
        header.Controls.Add(MakeLabel("Torririo", 24, 22, 350, 60, TextColor,
            new Font("Georgia", 36F)));
        header.Controls.Add(MakeLabel("Interlude ×10", 27, 87, 310, 34, Gold,
            new Font("Georgia", 17F)));

        Panel serverPanel = MakePanel(186, 72);
        serverPanel.Controls.Add(MakeLabel("Статус сервера", 16, 5, 245, 25, TextColor,
            new Font(Font, FontStyle.Bold)));
        serverStatus.SetBounds(16, 35, 185, 26);
        serverStatus.Text = "Проверяем…";
        serverStatus.Font = new Font(Font, FontStyle.Bold);
        serverDetails.SetBounds(202, 35, 384, 26);
        serverDetails.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        serverChecked.SetBounds(596, 35, 240, 26);
        serverChecked.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        serverPanel.Controls.AddRange(new Control[] { serverStatus, serverDetails, serverChecked });

        Panel newsPanel = MakePanel(272, 153);
        newsPanel.Controls.Add(MakeLabel("Новости", 16, 7, 240, 28, TextColor,
            new Font(Font, FontStyle.Bold)));
        LinkLabel allNews = MakeSiteLink("Все новости ↗", 690, 7, 146, 28);
        allNews.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        allNews.TextAlign = ContentAlignment.MiddleRight;
        allNews.Tag = SiteNews;
        newsPanel.Controls.Add(allNews);
        for (int i = 0; i < newsTitles.Length; i++)
        {
            // News rows sit 33 px apart: y = 41, 74 and 107 for the three slots.
            int y = 41 + i * 33;
            LinkLabel title = MakeSiteLink("", 16, y, 675, 28);
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            title.Visible = false;
            Label date = MakeLabel("", 703, y, 133, 28, MutedColor, Font);
            date.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            date.TextAlign = ContentAlignment.MiddleRight;
            date.Visible = false;
            newsTitles[i] = title;
            newsDates[i] = date;
            newsPanel.Controls.AddRange(new Control[] { title, date });
        }
        newsEmpty.SetBounds(16, 44, 790, 26);
        newsEmpty.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        newsEmpty.Text = "Загружаем новости…";
        newsPanel.Controls.Add(newsEmpty);

        Panel folderPanel = MakePanel(439, 80);
        folderPanel.Controls.Add(MakeLabel("Папка клиента", 14, 5, 210, 24, MutedColor,
            new Font(Font, FontStyle.Bold)));
        Panel folderShell = new Panel
        {
            Bounds = new Rectangle(16, 32, 690, 34),
            BackColor = InputColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        folder.AccessibleName = "Папка клиента Interlude";
        folder.SetBounds(10, 7, 670, 22);
        folder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        folderShell.Controls.Add(folder);
        folderPanel.Controls.Add(folderShell);
        browse.SetBounds(720, 27, 116, 42);
        browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        folderPanel.Controls.Add(browse);

        Panel updatePanel = MakePanel(533, 88);
        updatePanel.Controls.Add(MakeLabel("Проверка файлов", 14, 8, 300, 27, TextColor,
            new Font(Font, FontStyle.Bold)));
        status.SetBounds(16, 40, 710, 24);
        status.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        status.Text = "Готов к полной проверке";
        counter.SetBounds(732, 39, 104, 24);
        counter.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bar.SetBounds(16, 73, 820, 5);
        bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Fill width is proportional to progress. For example, width 820 with 30 of 120 done gives
        // 820 * 30 / 120 = 205 px. Multiplying before dividing keeps integer precision. Nothing is
        // drawn while total is 0.
        bar.Paint += delegate(object sender, PaintEventArgs args)
        {
            if (total > 0)
                using (SolidBrush fill = new SolidBrush(Gold))
                    args.Graphics.FillRectangle(fill, 0, 0, bar.Width * completed / total, bar.Height);
        };
        updatePanel.Controls.AddRange(new Control[] { status, counter, bar });

        verify.SetBounds(24, 635, 175, 42);
        cancel.SetBounds(209, 635, 112, 42);
        cancel.Visible = false;
        // Only signals the token. RunAsync's finally block restores the buttons once the worker
        // observes it.
        cancel.Click += delegate { if (operation != null) operation.Cancel(); };
        play.SetBounds(680, 635, 196, 42);
        play.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        Controls.AddRange(new Control[] { header, serverPanel, newsPanel, folderPanel, updatePanel,
            verify, cancel, play });
        // Pressing Enter in the form triggers the play button.
        AcceptButton = play;

        // A missing, locked or unreadable settings file leaves the folder box empty instead of
        // failing startup.
        try
        {
            if (File.Exists(Settings))
            {
                string[] saved = File.ReadAllLines(Settings);
                if (saved.Length > 0) folder.Text = saved[0];
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // A launcher placed inside a client folder (one containing the client executable under
        // "system") overrides the saved path with its own directory.
        string beside = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Path.Combine(beside, "system", "L2.exe")))
            folder.Text = NormalizeClientDirectory(beside);

        browse.Click += delegate { SelectDirectory(); };
        play.Click += async delegate { await RunAsync(true); };
        verify.Click += async delegate { await RunAsync(false); };
        siteTimer.Tick += async delegate { await RefreshSiteAsync(); };
        // First site refresh when the window appears, then one every 60 seconds from the timer.
        Shown += async delegate { siteTimer.Start(); await RefreshSiteAsync(); };
        // Closing during an operation is refused and the operation is cancelled, so the user must
        // close again after it stops. While the tunnel is in use, only user-initiated closes ask
        // for confirmation. Other close reasons proceed without asking.
        FormClosing += delegate(object sender, FormClosingEventArgs args)
        {
            if (operation != null)
            {
                args.Cancel = true;
                operation.Cancel();
            }
            else if (tunnel != null && tunnel.InUse && args.CloseReason == CloseReason.UserClosing)
            {
                args.Cancel = MessageBox.Show(this,
                    "Если закрыть лаунчер, игра отключится. Закрыть?", "Torririo",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes;
            }
        };
    }

    /// <summary>
    /// Primary buttons are gold with dark text, and the rest use panel colours. Both share the flat
    /// bold style.
    /// </summary>
    static Button MakeButton(string text, bool primary)
    {
        return new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            BackColor = primary ? Gold : PanelColor,
            ForeColor = primary ? Color.FromArgb(34, 24, 5) : TextColor,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            FlatAppearance = { BorderColor = primary ? Gold : LineColor,
                MouseOverBackColor = primary ? Color.FromArgb(255, 222, 164) : LineColor }
        };
    }

    /// <summary>
    /// The header panel at y = 22 gets radius 15, all others 12. The region is rebuilt on every
    /// resize because a Region is fixed geometry that does not follow the panel's size.
    /// </summary>
    Panel MakePanel(int y, int height)
    {
        Panel panel = new Panel
        {
            Bounds = new Rectangle(24, y, 852, height),
            BackColor = PanelColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        panel.SizeChanged += delegate { RoundPanel(panel, y == 22 ? 15 : 12); };
        RoundPanel(panel, y == 22 ? 15 : 12);
        return panel;
    }

    /// <summary>
    /// Clips the panel to a rounded rectangle made of four quarter arcs, traced clockwise from the
    /// top-left. Panels smaller than one diameter keep their current region. The old region is
    /// disposed only after the new one is assigned.
    /// </summary>
    static void RoundPanel(Panel panel, int radius)
    {
        Rectangle area = panel.ClientRectangle;
        int diameter = radius * 2;
        if (area.Width < diameter || area.Height < diameter) return;
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(area.Width - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(area.Width - diameter, area.Height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, area.Height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            Region old = panel.Region;
            panel.Region = new Region(path);
            if (old != null) old.Dispose();
        }
    }

    static Label MakeLabel(string text, int x, int y, int width, int height, Color color, Font font)
    {
        return new Label
        {
            Text = text,
            Bounds = new Rectangle(x, y, width, height),
            ForeColor = color,
            BackColor = Color.Transparent,
            Font = font,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Crops the cover to the panel's aspect ratio, centred vertically. For example, a 1600x900
    /// cover on an 852x150 panel gives sourceHeight = 1600 * 150 / 852 = 281, starting at (900 -
    /// 281) / 2 = 309. If the cover is too short, Min clamps the height and the image stretches.
    /// </summary>
    void DrawCover(object sender, PaintEventArgs args)
    {
        Panel panel = (Panel)sender;
        Rectangle area = panel.ClientRectangle;
        if (cover == null || area.Width < 1 || area.Height < 1) return;
        int sourceHeight = cover.Width * area.Height / area.Width;
        Rectangle source = new Rectangle(0, Math.Max(0, (cover.Height - sourceHeight) / 2),
            cover.Width, Math.Min(sourceHeight, cover.Height));
        args.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        args.Graphics.DrawImage(cover, area, source, GraphicsUnit.Pixel);
        // Horizontal fade over the cover: opaque window colour at the left, alpha 243 at 36 % of
        // the width, alpha 18 at the right edge. InterpolationColors replaces the two constructor
        // colours.
        using (LinearGradientBrush fade = new LinearGradientBrush(area,
            WindowColor, Color.FromArgb(18, WindowColor), 0F))
        {
            fade.InterpolationColors = new ColorBlend
            {
                Colors = new[] { WindowColor, Color.FromArgb(243, WindowColor),
                    Color.FromArgb(18, WindowColor) },
                Positions = new[] { 0F, .36F, 1F }
            };
            args.Graphics.FillRectangle(fade, area);
        }
    }

    /// <summary>
    /// The link opens whatever Uri is in its Tag at click time, so ShowSiteData can change or clear
    /// the destination. A null Tag makes the click do nothing, and a failed browser start shows a
    /// message.
    /// </summary>
    static LinkLabel MakeSiteLink(string text, int x, int y, int width, int height)
    {
        LinkLabel link = new LinkLabel
        {
            Text = text,
            Bounds = new Rectangle(x, y, width, height),
            LinkColor = Gold,
            ActiveLinkColor = TextColor,
            VisitedLinkColor = Gold,
            LinkBehavior = LinkBehavior.HoverUnderline,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        link.LinkClicked += delegate
        {
            Uri destination = link.Tag as Uri;
            if (destination == null) return;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(destination.AbsoluteUri);
                startInfo.UseShellExecute = true;
                using (Process.Start(startInfo)) { }
            }
            catch (Win32Exception)
            {
                MessageBox.Show("Не удалось открыть новость в браузере.", "Torririo",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        return link;
    }

    /// <summary>
    /// Wire format of the manifest: Payload is base64 manifest JSON and Signature is a base64 RSA
    /// signature over exactly those decoded bytes.
    /// </summary>
    public sealed class SignedManifest
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
    }
    /// <summary>
    /// Accepted only with Schema 2, 1 to 4096 entries and the fixed launch path checked in
    /// UpdateAsync.
    /// </summary>
    public sealed class Manifest
    {
        public int Schema { get; set; }
        public string LaunchPath { get; set; }
        public UpdateFile[] Files { get; set; }
    }
    /// <summary>
    /// Shape of the site feed JSON. The lower-case property names correspond to the feed's keys.
    /// </summary>
    public sealed class SiteFeed
    {
        public SiteServer server { get; set; }
        public SiteArticle[] news { get; set; }
    }
    public sealed class SiteServer
    {
        public string state { get; set; }
        public int? players { get; set; }
        public string maintenance { get; set; }
        public string checked_at { get; set; }
    }
    public sealed class SiteArticle
    {
        public string title { get; set; }
        public string excerpt { get; set; }
        public string published_at { get; set; }
        public string url { get; set; }
    }
    /// <summary>
    /// Path is slash-separated and relative to the client root. Bytes and Sha256 (lower-case hex)
    /// must match exactly, and Sha256 also names the download. Remote must be true. UpdateOnLaunch
    /// set to false excludes the entry from quick checks. Preserve marks user settings, and
    /// ReplaceSha256, allowed only with Preserve, is an earlier shipped hash that may be
    /// overwritten.
    /// </summary>
    public sealed class UpdateFile
    {
        public string Path { get; set; }
        public long Bytes { get; set; }
        public string Sha256 { get; set; }
        public bool Remote { get; set; }
        public bool? UpdateOnLaunch { get; set; }
        public bool Preserve { get; set; }
        public string ReplaceSha256 { get; set; }
    }

    /// <summary>
    /// Runs on the UI thread; its own awaits keep the context, so controls are updated directly.
    /// Each refresh has a 10-second timeout linked to form closing and reads at most 64 KiB. Any
    /// failure, including JSON errors, lands in the catch block.
    /// </summary>
    async Task RefreshSiteAsync()
    {
        if (refreshingSite) return;
        refreshingSite = true;
        try
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(siteCancellation.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                byte[] bytes = await ReadLimitedAsync(NewsFeed, 65536, timeout.Token);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.RecursionLimit = 12;
                SiteFeed data = serializer.Deserialize<SiteFeed>(Encoding.UTF8.GetString(bytes));
                if (data == null || data.server == null) throw new InvalidDataException("Сайт вернул неполные данные.");
                // The form may have closed during the await, so nothing is touched if it is
                // disposed or cancelled.
                if (IsDisposed || siteCancellation.IsCancellationRequested) return;
                ShowSiteData(data);
                loadedSite = true;
            }
        }
        catch (Exception)
        {
            if (IsDisposed || siteCancellation.IsCancellationRequested) return;
            // After an earlier success the old figures stay and only the checked label reports
            // staleness. Before any success, all three labels show placeholder text.
            serverChecked.Text = loadedSite ? "Данные не обновились" : "";
            if (!loadedSite)
            {
                serverStatus.Text = "Нет данных";
                serverDetails.Text = "Сайт временно не отвечает";
                newsEmpty.Text = "Новости временно недоступны";
            }
        }
        finally
        {
            refreshingSite = false;
        }
    }

    /// <summary>
    /// Unknown or null states fall to the neutral default. Maintenance text takes priority over the
    /// player count, so players = 57 with no maintenance shows "Игроков онлайн 57".
    /// </summary>
    void ShowSiteData(SiteFeed data)
    {
        switch (data.server.state)
        {
            case "online":
                serverStatus.Text = "● В сети";
                serverStatus.ForeColor = Success;
                break;
            case "offline":
                serverStatus.Text = "● Недоступен";
                serverStatus.ForeColor = Alert;
                break;
            case "maintenance":
                serverStatus.Text = "● Техработы";
                serverStatus.ForeColor = Gold;
                break;
            default:
                serverStatus.Text = "Статус уточняется";
                serverStatus.ForeColor = MutedColor;
                break;
        }
        serverDetails.Text = !string.IsNullOrWhiteSpace(data.server.maintenance)
            ? data.server.maintenance
            : data.server.players.HasValue ? "Игроков онлайн " + data.server.players.Value : "";
        tips.SetToolTip(serverDetails, serverDetails.Text);
        DateTimeOffset checkedAt;
        serverChecked.Text = TrySiteDate(data.server.checked_at, out checkedAt)
            ? "Проверено " + checkedAt.ToLocalTime().ToString("HH:mm") : "";

        int shown = 0;
        foreach (SiteArticle article in data.news ?? new SiteArticle[0])
        {
            // Only three slots exist. Rejected articles do not use a slot, so later valid ones
            // move up.
            if (shown == newsTitles.Length) break;
            Uri destination;
            if (article == null || string.IsNullOrWhiteSpace(article.title)
                || !Uri.TryCreate(article.url, UriKind.Absolute, out destination)
                || destination.Scheme != Uri.UriSchemeHttps
                || !string.Equals(destination.Authority, NewsFeed.Authority, StringComparison.OrdinalIgnoreCase)
                || !Regex.IsMatch(destination.AbsolutePath, @"\A/(?:[a-zA-Z-]+/)?news/[^/]+/?\z"))
                continue;
            LinkLabel title = newsTitles[shown];
            title.Tag = destination;
            title.Text = article.title;
            title.Visible = true;
            tips.SetToolTip(title, String.IsNullOrWhiteSpace(article.excerpt)
                ? article.title : article.title + "\r\n" + article.excerpt);
            Label date = newsDates[shown];
            DateTimeOffset published;
            date.Text = TrySiteDate(article.published_at, out published)
                ? published.ToLocalTime().ToString("dd.MM.yyyy") : "";
            date.Visible = true;
            shown++;
        }
        // Clearing Tag on unused rows keeps a hidden row from opening a stale destination.
        for (int i = shown; i < newsTitles.Length; i++)
        {
            newsTitles[i].Visible = false;
            newsTitles[i].Tag = null;
            newsDates[i].Visible = false;
        }
        // The placeholder text is set once the site has answered, and it is visible only when no
        // article qualified.
        newsEmpty.Text = "На сайте пока нет новостей";
        newsEmpty.Visible = shown == 0;
    }

    /// <summary>
    /// Parses with invariant culture. A string without an offset is taken as local time under
    /// DateTimeStyles.None.
    /// </summary>
    static bool TrySiteDate(string value, out DateTimeOffset parsed)
    {
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out parsed);
    }

    /// <summary>
    /// The dialog starts at the current folder text. Choosing the client's "system" subfolder is
    /// normalized to its parent.
    /// </summary>
    void SelectDirectory()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Выберите папку клиента Interlude.";
            dialog.ShowNewFolderButton = true;
            dialog.SelectedPath = folder.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK)
                folder.Text = NormalizeClientDirectory(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// launch = true runs a quick check (fullCheck = false) and then starts the game. launch =
    /// false runs a full check only. Inputs stay disabled until the finally block, so only one
    /// operation runs at a time.
    /// </summary>
    async Task RunAsync(bool launch)
    {
        operation = new CancellationTokenSource();
        play.Enabled = browse.Enabled = folder.Enabled = verify.Enabled = false;
        cancel.Visible = true;
        status.ForeColor = MutedColor;
        completed = total = 0;
        counter.Text = "";
        bar.Invalidate();
        try
        {
            if (string.IsNullOrWhiteSpace(folder.Text))
                throw new InvalidOperationException("Выберите папку клиента.");
            // The normalized folder is shown and saved before any network work. A failure to save
            // settings does not stop the check.
            string root = NormalizeClientDirectory(folder.Text);
            folder.Text = root;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Settings));
                File.WriteAllLines(Settings, new[] { root });
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Progress is created on the UI thread and captures its context, so this callback runs
            // there even though UpdateAsync reports from a pool thread.
            IProgress<UpdateProgress> progress = new Progress<UpdateProgress>(value =>
            {
                status.Text = value.Message;
                completed = value.Index;
                total = value.Total;
                counter.Text = total > 0 ? completed + " / " + total : "";
                bar.Invalidate();
            });
            // Task.Run keeps hashing and downloads off the UI thread. progress.Report is passed as
            // the plain Action that UpdateAsync expects.
            UpdateResult result = await Task.Run(() => UpdateAsync(root, !launch, progress.Report, operation.Token));
            status.ForeColor = Success;
            status.Text = "Проверено " + result.Checked + "  ·  Восстановлено " + result.Restored
                + (result.SettingsKept == 0 ? "" : "  ·  Настройки сохранены");
            if (launch)
            {
                // The tunnel is built once from the feed's host, and its errors come back through
                // ReportTunnelError.
                if (tunnel == null) tunnel = new TorririoGameTunnel(Feed.Host, ReportTunnelError);
                // Resolve repeats the path checks on the launch entry just before starting it.
                string launchPath = Resolve(root, result.LaunchPath);
                ProcessStartInfo startInfo = new ProcessStartInfo(launchPath, "IP=127.0.0.42");
                startInfo.WorkingDirectory = Path.GetDirectoryName(launchPath);
                startInfo.UseShellExecute = false;
                // Sets the compatibility layer so the client runs at the launcher's privilege
                // level without an elevation prompt.
                startInfo.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
                // The process handle is released at once. The launcher does not wait for or track
                // the game.
                Process.Start(startInfo).Dispose();
                status.Text = "Игра запущена. Оставьте лаунчер открытым для TLS-соединения.";
            }
        }
        catch (OperationCanceledException)
        {
            status.Text = "Проверка отменена.";
        }
        catch (Exception ex)
        {
            status.ForeColor = Alert;
            status.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Torririo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Clearing operation lets FormClosing allow the window to close again.
            operation.Dispose();
            operation = null;
            cancel.Visible = false;
            play.Enabled = browse.Enabled = folder.Enabled = verify.Enabled = true;
        }
    }

    /// <summary>
    /// May be called from threads other than the UI thread, so the update is posted with
    /// BeginInvoke. InvalidOperationException covers a handle destroyed between the check and the
    /// call.
    /// </summary>
    void ReportTunnelError(string message)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => { status.ForeColor = Alert; status.Text = message; })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Trims and makes the path absolute. If the last segment is "system" in any case, its parent
    /// is returned. For example, "C:\Games\Client\system " becomes "C:\Games\Client".
    /// </summary>
    static string NormalizeClientDirectory(string selected)
    {
        DirectoryInfo info = new DirectoryInfo(Path.GetFullPath(selected.Trim()));
        if (string.Equals(info.Name, "system", StringComparison.OrdinalIgnoreCase)
            && info.Parent != null)
            return info.Parent.FullName;
        return info.FullName;
    }

    /// <summary>
    /// Checked counts entries examined, Restored counts downloads, SettingsKept counts preserved
    /// files left untouched. LaunchPath is the manifest's relative path to start.
    /// </summary>
    sealed class UpdateResult
    {
        public int Checked, Restored, SettingsKept;
        public string LaunchPath;
    }
    /// <summary>
    /// Immutable snapshot, so a value queued to the UI thread cannot change before it is shown.
    /// </summary>
    sealed class UpdateProgress
    {
        public readonly string Message;
        public readonly int Index, Total;
        public UpdateProgress(string message, int index, int total)
        {
            Message = message; Index = index; Total = total;
        }
    }

    /// <summary>
    /// Order of work: take the folder lock, fetch and verify the manifest, validate every entry
    /// before touching files, choose the entries to check, then restore mismatches one by one. Any
    /// validation failure throws before a download starts.
    /// </summary>
    static async Task<UpdateResult> UpdateAsync(
        string selectedRoot, bool fullCheck, Action<UpdateProgress> status, CancellationToken token)
    {
        string root = NormalizeClientDirectory(selectedRoot);
        Directory.CreateDirectory(root);
        string singleInstance = Resolve(root, ".torririo-update.lock");
        // FileShare.None makes a second updater on the same folder fail with an IOException while
        // this one runs. The lock is released when the using block ends.
        using (FileStream lockFile = new FileStream(singleInstance, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None))
        {
            status(new UpdateProgress("Получаем список файлов…", 0, 0));
            // The manifest is capped at 1 MiB.
            byte[] raw = await ReadLimitedAsync(new Uri(Feed, "manifest-v2.json"), 1024 * 1024, token)
                .ConfigureAwait(false);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RecursionLimit = 12;
            SignedManifest signed = serializer.Deserialize<SignedManifest>(Encoding.UTF8.GetString(raw));
            if (signed == null || signed.Payload == null || signed.Signature == null)
                throw new InvalidDataException("Список обновлений не содержит подписи.");
            // Malformed base64 throws FormatException, which callers report as the error message.
            byte[] payload = Convert.FromBase64String(signed.Payload);
            byte[] signature = Convert.FromBase64String(signed.Signature);
            // The key object only holds the embedded public key. PersistKeyInCsp = false keeps it
            // out of any stored key container.
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(
                3072, new CspParameters(24)) { PersistKeyInCsp = false })
            {
                key.ImportParameters(new RSAParameters
                {
                    Modulus = FromHex(Modulus),
                    Exponent = new byte[] { 1, 0, 1 }
                });
                // RSACryptoServiceProvider verifies a PKCS#1 v1.5 signature over the SHA-256 hash
                // of the payload bytes.
                if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Подпись списка обновлений не совпадает.");
            }
            // The manifest is parsed only from the verified payload, never from the outer JSON.
            Manifest version = serializer.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
            if (version == null || version.Schema != 2 || version.Files == null || version.Files.Length == 0
                || version.Files.Length > 4096 || !string.Equals(version.LaunchPath, "system/L2.exe",
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Неизвестный формат списка обновлений.");
            HashSet<string> remotePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (UpdateFile file in version.Files)
            {
                // Each entry needs a size between 0 and MaxFileBytes and a 64-character lower-case
                // SHA-256. Because && binds tighter than ||, ReplaceSha256 is rejected unless the
                // entry is Preserve and the value is also valid lower-case hex.
                if (file == null || file.Bytes < 0 || file.Bytes > MaxFileBytes
                    || file.Sha256 == null || !Regex.IsMatch(file.Sha256, @"\A[a-f0-9]{64}\z")
                    || file.ReplaceSha256 != null && (!file.Preserve
                    || !Regex.IsMatch(file.ReplaceSha256, @"\A[a-f0-9]{64}\z")))
                    throw new InvalidDataException("Некорректная запись обновления.");
                if (!file.Remote) throw new InvalidDataException("На сервере опубликован неполный список файлов клиента.");
                // Every path is resolved up front so a bad path fails the whole run. Duplicates
                // are compared by resolved full path, ignoring case, so "System/a" and "system/a"
                // collide. The lock file cannot be listed.
                string destination = Resolve(root, file.Path);
                if (!remotePaths.Add(destination) || destination.Equals(
                    singleInstance, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Повторяющийся или служебный путь в обновлении.");
            }
            // Duplicate paths are already rejected, so at most one entry matches. The settings
            // entry must use exactly the spelling "system/connect.ini".
            UpdateFile launch = version.Files.SingleOrDefault(entry =>
                string.Equals(entry.Path, version.LaunchPath, StringComparison.OrdinalIgnoreCase));
            if (launch == null || !version.Files.Any(entry => entry.Path == "system/connect.ini"))
                throw new InvalidDataException("В списке файлов отсутствуют клиент или настройки подключения.");
            UpdateResult result = new UpdateResult { LaunchPath = launch.Path };
            // A quick check becomes a full check when the launch file is missing or differs.
            if (!fullCheck && !Matches(Resolve(root, launch.Path), launch)) fullCheck = true;
            // In quick mode, entries whose UpdateOnLaunch is null or true are checked, plus the
            // launch entry. For example, 100 entries with 30 marked false gives 70 to check.
            UpdateFile[] entries = version.Files.Where(entry => fullCheck || entry.UpdateOnLaunch != false
                || entry.Path == result.LaunchPath).ToArray();
            status(new UpdateProgress("Проверяем файлы…", 0, entries.Length));
            foreach (UpdateFile entry in entries)
            {
                token.ThrowIfCancellationRequested();
                string destination = Resolve(root, entry.Path);
                // A preserved settings file is kept if it looks like a valid settings file and
                // does not equal the older shipped version named by ReplaceSha256. Otherwise it is
                // overwritten like any other mismatch.
                if (!Matches(destination, entry))
                {
                    // Keep readable user preferences unless they still match a replaced earlier version.
                    if (entry.Preserve && PreferencesReadable(destination, entry.Path)
                        && (entry.ReplaceSha256 == null || !MatchesHash(destination, entry.ReplaceSha256)))
                    {
                        result.SettingsKept++;
                    }
                    else
                    {
                        // The reported index is the number checked so far, so the bar does not
                        // advance until this entry finishes.
                        status(new UpdateProgress("Скачиваем " + entry.Path, result.Checked, entries.Length));
                        await RestoreAsync(root, entry, token).ConfigureAwait(false);
                        result.Restored++;
                    }
                }
                result.Checked++;
                // Progress is reported every 12 entries and at the end to limit UI traffic. With
                // 30 entries, reports come at 12, 24 and 30.
                if (result.Checked == entries.Length || result.Checked % 12 == 0)
                    status(new UpdateProgress("Проверяем файлы…", result.Checked, entries.Length));
            }
            return result;
        }
    }

    /// <summary>
    /// Decides whether an existing settings file is worth keeping. It must be non-empty and at most
    /// 1 MiB. A user.ini starting with the expected UTF-16 header has its own binary check. Other
    /// files are treated as INI text.
    /// </summary>
    static bool PreferencesReadable(string target, string path)
    {
        const int maxPreferencesBytes = 1024 * 1024;
        FileInfo info = new FileInfo(target);
        if (!info.Exists || info.Length == 0 || info.Length > maxPreferencesBytes) return false;

        byte[] bytes = File.ReadAllBytes(target);
        if (path.Equals("system/user.ini", StringComparison.OrdinalIgnoreCase)
            && bytes.Length > 48 && Encoding.Unicode.GetString(bytes, 0, 28)
            == "Lineage2Ver413")
        {
            // The binary form needs a 48-byte fixed part followed by whole 128-byte blocks, for
            // example 48 + 3 * 128 = 432 bytes, and a matching checksum.
            return (bytes.Length - 48) % 128 == 0
                && LegacyPreferenceChecksumMatches(bytes);
        }

        // Text is decoded as UTF-16LE after an FF FE byte-order mark, otherwise as UTF-8 with any
        // BOM character trimmed.
        string text = bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)
            : Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        // A readable INI has no NUL characters, at least one [section] line and at least one key=
        // line. option.ini must also contain a [Video] section, matched case-insensitively.
        if (text.IndexOf('\0') >= 0
            || !Regex.IsMatch(text, @"(?m)^[ \t]*\[[^\]\r\n]+\][ \t]*\r?$")
            || !Regex.IsMatch(text, @"(?m)^[ \t]*[^;#=\r\n]+="))
            return false;
        return !path.Equals("system/option.ini", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(text, @"(?im)^[ \t]*\[Video\][ \t]*\r?$");
    }

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320 over every byte except the last 20, compared
    /// with the little-endian 32-bit value stored 8 bytes before the end.
    /// </summary>
    static bool LegacyPreferenceChecksumMatches(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < bytes.Length - 20; i++)
        {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (((crc & 1) == 0) ? 0U : 0xEDB88320U);
        }
        return ~crc == BitConverter.ToUInt32(bytes, bytes.Length - 8);
    }

    /// <summary>
    /// Downloads the blob named by the entry's hash into a uniquely named temporary file beside the
    /// destination, so the final Replace or Move stays in one directory. CreateNew never overwrites
    /// an existing file.
    /// </summary>
    static async Task RestoreAsync(string root, UpdateFile entry, CancellationToken token)
    {
        string destination = Resolve(root, entry.Path);
        string temporary = destination + ".torririo-" + Guid.NewGuid().ToString("N") + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(
                new Uri(Feed, "files/" + entry.Sha256), HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false))
            {
                // Any non-2xx status, including the redirects the client will not follow, throws
                // here.
                response.EnsureSuccessStatusCode();
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, true))
                    await CopyLimitedAsync(response, output, entry.Bytes, token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
            // Size and hash are checked on the finished temporary file, so a bad download never
            // replaces the destination.
            if (!Matches(temporary, entry)) throw new InvalidDataException(
                "Контрольная сумма не совпадает для " + entry.Path);
            // Repeats the path and reparse-point checks right before replacement, catching a link
            // created during the download.
            Resolve(root, entry.Path);
            // For preserved entries, File.Replace keeps the previous file as "<temporary>.bak".
            if (File.Exists(destination))
                File.Replace(temporary, destination, entry.Preserve ? temporary + ".bak" : null);
            else File.Move(temporary, destination);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Buffers the whole response in memory, failing once it exceeds maxBytes.
    /// </summary>
    static async Task<byte[]> ReadLimitedAsync(Uri uri, int maxBytes, CancellationToken token)
    {
        using (HttpResponseMessage response = await Http.GetAsync(
            uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        using (MemoryStream memory = new MemoryStream())
        {
            response.EnsureSuccessStatusCode();
            await CopyLimitedAsync(response, memory, maxBytes, token).ConfigureAwait(false);
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Copies the body in 64 KiB chunks under a 4-minute timeout linked to the caller's token. The
    /// total is checked before each write, so with maxBytes 100, chunks of 64 and 64 reach 128 and
    /// throw without writing the second chunk. A short body passes here, and Matches rejects it
    /// afterwards.
    /// </summary>
    static async Task CopyLimitedAsync(
        HttpResponseMessage response, Stream output, long maxBytes, CancellationToken token)
    {
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        {
            timeout.CancelAfter(TimeSpan.FromMinutes(4));
            byte[] buffer = new byte[65536];
            long copied = 0;
            for (int count; (count = await input.ReadAsync(buffer, 0, buffer.Length,
                timeout.Token).ConfigureAwait(false)) != 0;)
            {
                copied += count;
                if (copied > maxBytes) throw new InvalidDataException(
                    "Сервер прислал файл больше заявленного размера.");
                await output.WriteAsync(buffer, 0, count, timeout.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The cheap existence and size checks come before hashing the file.
    /// </summary>
    static bool Matches(string path, UpdateFile entry)
    {
        return File.Exists(path) && new FileInfo(path).Length == entry.Bytes
            && MatchesHash(path, entry.Sha256);
    }

    /// <summary>
    /// BitConverter produces upper-case hex with dashes, so the dashes are removed and the result
    /// lower-cased to compare with the manifest's lower-case hashes.
    /// </summary>
    static bool MatchesHash(string path, string expectedHash)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha256 = SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant()
                == expectedHash;
    }

    /// <summary>
    /// Turns a manifest path into a full path under root. Only letters, digits, '_', '.', ' ' and
    /// '-' in non-empty slash-separated segments are allowed. Segments ending in '.' (which
    /// excludes "." and ".."), with leading or trailing spaces, or naming a reserved device (also
    /// with an extension, like "nul.txt") are rejected. Each existing component must not be a
    /// reparse point, and missing components are skipped.
    /// </summary>
    static string Resolve(string root, string relative)
    {
        if (relative == null || !Regex.IsMatch(relative, @"\A[a-zA-Z0-9_. -]+(?:/[a-zA-Z0-9_. -]+)*\z"))
            throw new InvalidDataException("Неверный путь в списке обновлений.");
        string current = Path.GetFullPath(root);
        foreach (string part in relative.Split('/'))
        {
            if (part.EndsWith(".") || part.StartsWith(" ") || part.EndsWith(" ")
                || Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",
                    RegexOptions.IgnoreCase))
                throw new InvalidDataException("Недопустимый путь в списке обновлений.");
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Обновление файлов через ссылки Windows не поддерживается.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
        return current;
    }

    /// <summary>
    /// Two hex characters per byte. An odd trailing character is ignored by the integer division,
    /// and a non-hex pair throws FormatException.
    /// </summary>
    static byte[] FromHex(string hex)
    {
        byte[] result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
        return result;
    }
}
