/*
 * Builds and runs a WPF window for importing a device key, editing routing preferences and
 * connecting or disconnecting a session through a BrokerClient. The constructor loads saved state,
 * or fixed sample data when started with --preview. It then builds a sidebar of five pages, and
 * Show rebuilds the content panel for one page each time it is called. Toggle runs Sync against
 * the Api, then starts a BrokerClient and an AsyncBatchPump. Broker events come back on the
 * dispatcher through OnBroker, which collects destination addresses that the pump turns into route
 * batches via QuietSync. The busy and connected flags are shared by the pages to lock editing
 * while a session is starting or live, and syncGate lets only one Sync run at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Jaltalix.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfRect = System.Windows.Rect;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWindow = System.Windows.Window;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using WpfBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfBinding = System.Windows.Data.Binding;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImageBrush = System.Windows.Media.ImageBrush;
using WpfRenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfPngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using WpfSetter = System.Windows.Setter;
using WpfStyle = System.Windows.Style;
using WpfTrigger = System.Windows.Trigger;
using WpfUri = System.Uri;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using WpfMedia = System.Windows.Media;
using Wpf = System.Windows;
using Thickness = System.Windows.Thickness;
using GridLength = System.Windows.GridLength;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfSystemColors = System.Windows.SystemColors;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfDock = System.Windows.Controls.Dock;
using WpfImage = System.Windows.Controls.Image;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfControls = System.Windows.Controls;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfFontWeights = System.Windows.FontWeights;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfControl = System.Windows.Controls.Control;
using WpfControlTemplate = System.Windows.Controls.ControlTemplate;
using WpfFrameworkElementFactory = System.Windows.FrameworkElementFactory;
using WpfBorder = System.Windows.Controls.Border;
using WpfRelativeSource = System.Windows.Data.RelativeSource;
using WpfRelativeSourceMode = System.Windows.Data.RelativeSourceMode;
using WpfContentPresenter = System.Windows.Controls.ContentPresenter;
using WpfUIElement = System.Windows.UIElement;
using WpfWrapPanel = System.Windows.Controls.WrapPanel;
using WpfExpander = System.Windows.Controls.Expander;
using WpfFrameworkElement = System.Windows.FrameworkElement;

namespace Jaltalix.Windows
{
    /// <summary>
    /// The window builds all of its content in code, with no XAML. Broker events are marshalled to
    /// the dispatcher before they touch these fields.
    /// </summary>
    internal sealed class MainWindow : WpfWindow
    {
        private readonly Api api = new();
        /// <summary>
        /// Lets one Sync run at a time, so the connect-time sync, a pump-driven QuietSync and the
        /// disconnect sync never overlap their cloud requests.
        /// </summary>
        private readonly SemaphoreSlim syncGate = new(1, 1);
        /// <summary>
        /// Addresses reported by the broker, each mapped to its exit. OnBroker caps it at 512
        /// entries. It is cleared on each new connect and when the key is removed.
        /// </summary>
        private readonly Dictionary<string, string> destinations = [];
        /// <summary>
        /// Page area that Show clears and refills. TitleBlock and the page builders append their
        /// controls to it.
        /// </summary>
        private readonly WpfStackPanel content = new() { Margin = new Thickness(36, 24, 36, 28) };
        /// <summary>
        /// Shared notice line. Show removes it with the other children, and TitleBlock adds it back
        /// on every page, so a message set by Notice stays visible across page switches until it is
        /// replaced.
        /// </summary>
        private readonly WpfTextBlock banner = new() { TextWrapping = WpfTextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) };
        /// <summary>
        /// Sidebar buttons keyed by page id. Show recolors them to mark the current page.
        /// </summary>
        private readonly Dictionary<string, WpfButton> navigation = [];
        /// <summary>
        /// Every 20 seconds while connected, its Tick asks the route pump for another run, so
        /// destinations gathered since the last run are sent.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer heartbeat = new() { Interval = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Stays null until a key is loaded or redeemed. Home shows only the import card while it
        /// is null, and Sync and Refresh do nothing.
        /// </summary>
        private Profile? profile;
        private Preferences preferences = new();
        /// <summary>
        /// Exit nodes from the last Refresh. Every ExitPicker lists them after the auto entry.
        /// </summary>
        private List<ExitNode> nodes = [];
        private List<Game> catalog = [];
        /// <summary>
        /// The broker whose events are accepted. OnBroker and QuietSync compare against this
        /// reference to drop work from a replaced client.
        /// </summary>
        private BrokerClient? broker;
        private NotifyIcon? tray;
        /// <summary>
        /// True while a key import, connect or recovery is running. Editing controls on most pages
        /// are disabled while it or connected is set.
        /// </summary>
        private bool busy;
        private bool connected;
        /// <summary>
        /// Set once OnClosing begins its own shutdown, so the second Close call it makes is let
        /// through.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set only by the tray exit item, so closing disconnects instead of hiding to the tray.
        /// </summary>
        private bool exitRequested;
        /// <summary>
        /// page is the id of the page currently shown. connectionText is the status line that Home
        /// and Diagnostics render and that OnBroker updates.
        /// </summary>
        private string page = "home", connectionText = "Не подключено";
        /// <summary>
        /// These point at the labels from the last Home build, so stats events can update them in
        /// place without a rebuild. After another page is shown they still refer to the old Home
        /// labels, so stats updates then change nothing on screen.
        /// </summary>
        private WpfTextBlock? stateText, metricsText;
        private WpfButton? connectButton;
        /// <summary>
        /// Created for each connection in Toggle, with QuietSync as its work and a 40 ms interval.
        /// OnBroker and the heartbeat call Request on it. Disconnect disposes it and sets it to
        /// null.
        /// </summary>
        private AsyncBatchPump? routePump;
        /// <summary>
        /// Addresses already sent to the current broker in a route_batch, so that QuietSync sends
        /// only new ones. It is cleared on each connect.
        /// </summary>
        private readonly HashSet<string> sentRoutes = [];
        /// <summary>
        /// Ink is the window and input background, Panel is the card and button background, and
        /// Mint is the accent for primary buttons, links and success notices.
        /// </summary>
        private static readonly WpfMedia.Color Ink = WpfMedia.Color.FromRgb(8, 22, 33), Panel = WpfMedia.Color.FromRgb(16, 37, 49), Mint = WpfMedia.Color.FromRgb(165, 241, 220);
        /// <summary>
        /// Set when the arguments contain --preview. It skips the vault, network, tray and
        /// heartbeat and makes most actions return early.
        /// </summary>
        private readonly bool preview;
        private readonly string[] arguments;
        /// <summary>
        /// started is an Environment.TickCount64 stamp taken on the connected event. received and
        /// sent are the byte counters from the last stats event.
        /// </summary>
        private long started, received, sent;

        /// <summary>
        /// Sets the window chrome, loads state, builds the sidebar and hooks lifecycle events. The
        /// page itself is drawn last, by Show("home").
        /// </summary>
        public MainWindow(string[] args)
        {
            arguments = args;
            preview = args.Contains("--preview");
            Title = "ТИХО"; Width = 1120; Height = 780; MinWidth = 900; MinHeight = 620;
            WindowStartupLocation = Wpf.WindowStartupLocation.CenterScreen;
            Background = Brush(Ink);
            Foreground = Brush(WpfColors.White);
            FontFamily = new WpfMedia.FontFamily("Segoe UI Variable, Segoe UI");
            FontSize = 14;
            Icon = new WpfBitmapImage(new WpfUri("pack://application:,,,/Assets/mark.png"));
            // Overrides the system window brushes in this window's resources, so controls that
            // draw with the system window colors follow the dark palette.
            Resources[WpfSystemColors.WindowBrushKey] = Brush(Panel);
            Resources[WpfSystemColors.WindowTextBrushKey] = Brush(WpfColors.White);
            SetupStyles();

            if (preview)
            {
                // Sample profile, two nodes and one game and one domain rule, so the preview
                // renders without reading the vault or the network.
                profile = new Profile("Домашний компьютер", Guid.Empty.ToString(), "", "");
                nodes = [new(5, "Амстердам", true, 43), new(6, "Хельсинки", true, 29)];
                preferences.Games.Add(new ApplicationRule("lol", "League of Legends", ["League of Legends"], "auto", null));
                preferences.Domains.Add(new DomainRule("youtube.com", "auto"));
            }
            else
            {
                try
                {
                    // Both loads share one try. A failure in either keeps what was already
                    // assigned and leaves the rest at its defaults, and the banner asks for the
                    // key again.
                    profile = Vault.LoadProfile(); preferences = Vault.LoadPreferences();
                    // Saved preferences are upgraded to the current service presets on load. They
                    // are saved back only when something changed. NeedsSpace changes nothing
                    // and only explains why the upgrade could not be applied.
                    var presetUpgrade = ServicePresets.Upgrade(preferences);
                    if (presetUpgrade is PresetUpgrade.Recorded or PresetUpgrade.DiscordVoiceAdded)
                        Vault.Save(preferences);
                    if (presetUpgrade == PresetUpgrade.DiscordVoiceAdded)
                        banner.Text = "Набор Discord обновлён: добавлены голосовые серверы. Правило применится при подключении.";
                    if (presetUpgrade == PresetUpgrade.NeedsSpace)
                        banner.Text = "Для голосовых серверов Discord нужно место в списке сайтов. Удалите ненужное правило и нажмите «+ Discord».";
                }
                catch { banner.Text = "Не удалось прочитать сохранённые настройки. Вставьте ключ из кабинета заново."; }
            }
            try
            {
                // The catalog is read even in preview. Outside preview, RefreshGames may adjust
                // the saved games from it, and preferences are written only when it returns true.
                catalog = Json.Read<List<Game>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "games.json")));
                if (!preview && ServicePresets.RefreshGames(preferences, catalog)) Vault.Save(preferences);
            }
            catch { banner.Text = "Не удалось загрузить список игр. Можно добавить файл игры вручную."; }

            var root = new WpfGrid();
            // Fixed 218 px sidebar column. The second column takes the remaining width.
            root.ColumnDefinitions.Add(new WpfColumnDefinition { Width = new GridLength(218) });
            root.ColumnDefinitions.Add(new WpfColumnDefinition());
            var sidebar = new WpfDockPanel { Background = Brush(WpfMedia.Color.FromRgb(10, 28, 39)), Margin = new Thickness(0) };
            WpfGrid.SetColumn(sidebar, 0); root.Children.Add(sidebar);

            var brand = new WpfStackPanel { Margin = new Thickness(24, 30, 24, 30) };
            brand.Children.Add(new WpfImage { Source = new WpfBitmapImage(new WpfUri("pack://application:,,,/Assets/mark.png")), Height = 48, Width = 48, HorizontalAlignment = WpfHorizontalAlignment.Left });
            brand.Children.Add(Text("ТИХО", 30, true, "#E9F2F5"));
            brand.Children.Add(Text("Ваш спокойный маршрут", 12, false, "#94ACB8"));
            // The brand is docked top and the footer bottom, and both are added before the menu.
            // The menu is the last child, so the DockPanel fills the space between them with it.
            WpfDockPanel.SetDock(brand, WpfDock.Top); sidebar.Children.Add(brand);

            var footer = new WpfStackPanel { Margin = new Thickness(24, 20, 20, 20) };
                footer.Children.Add(Text("Windows · 0.1.7 beta", 12, false, "#94ACB8"));
                footer.Children.Add(Link("Личный кабинет ↗", () => Open("https://service.example/")));
            WpfDockPanel.SetDock(footer, WpfDock.Bottom); sidebar.Children.Add(footer);

            var menu = new WpfStackPanel { Margin = new Thickness(14, 0, 14, 0) };
            // These page ids must match the cases in Show. Any unknown id falls through to Home.
            foreach (var (id, label) in new[] { ("home", "Подключение"), ("services", "Сервисы и сайты"), ("games", "Игры"), ("diagnostics", "Диагностика"), ("settings", "Настройки") })
            {
                // Each lambda captures its own deconstructed id, so each button opens its own
                // page.
                var button = Button(label, () => Show(id), false); button.HorizontalContentAlignment = WpfHorizontalAlignment.Left; button.Margin = new Thickness(0, 0, 0, 6);
                navigation[id] = button; menu.Children.Add(button);
            }
            sidebar.Children.Add(menu);

            var scroller = new WpfScrollViewer { Content = content, VerticalScrollBarVisibility = WpfControls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = WpfControls.ScrollBarVisibility.Disabled };
            WpfGrid.SetColumn(scroller, 1); root.Children.Add(scroller);
            Content = root;

            Closing += OnClosing;
            // Minimizing hides the window and shows the tray icon only when the preference is on
            // and not in preview. tray is null until SetupTray runs, hence the check.
            StateChanged += (_, _) => { if (WindowState == Wpf.WindowState.Minimized && preferences.MinimizeToTray && !preview) { Hide(); if (tray != null) tray.Visible = true; } };
            // In preview, an optional --page value selects the page, the window waits half a
            // second, then RenderPreview writes the image and closes. Otherwise the tray is
            // created, and status is fetched once if a key is stored.
            Loaded += async (_, _) =>
            {
                if (preview)
                {
                    var pageIndex = Array.IndexOf(arguments, "--page");
                    if (pageIndex >= 0 && pageIndex + 1 < arguments.Length) Show(arguments[pageIndex + 1]);
                    await Task.Delay(500); RenderPreview(); return;
                }
                SetupTray(); if (profile != null) await Refresh();
            };
            // Outside a session the tick does nothing. routePump is also null after Disconnect, so
            // Request is skipped there.
            heartbeat.Tick += (_, _) => { if (connected) ScheduleDestinations(); };
            if (!preview) heartbeat.Start();
            // Draws the first page during construction, before Loaded. Refresh redraws whichever
            // page is current once the status arrives.
            Show("home");
        }

        private static WpfSolidColorBrush Brush(WpfColor c) => new(c);
        /// <summary>
        /// Builds wrapped text with a 10 px bottom gap. The color is parsed from a hex string by
        /// BrushConverter, which throws on a malformed string.
        /// </summary>
        private static WpfTextBlock Text(string value, double size = 14, bool bold = false, string color = "#E9F2F5") => new() { Text = value, FontSize = size, FontWeight = bold ? WpfFontWeights.SemiBold : WpfFontWeights.Normal, Foreground = (WpfMedia.Brush)new WpfBrushConverter().ConvertFromString(color)!, TextWrapping = WpfTextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };

        /// <summary>
        /// Registers implicit styles keyed by type in the window resources, so every Button and
        /// TextBox created afterwards picks them up without setting Style.
        /// </summary>
        private void SetupStyles()
        {
            var style = new WpfStyle(typeof(WpfButton));
            style.Setters.Add(new WpfSetter(WpfControl.PaddingProperty, new Thickness(18, 12, 18, 12)));
            style.Setters.Add(new WpfSetter(WpfControl.ForegroundProperty, Brush(WpfColors.White)));
            style.Setters.Add(new WpfSetter(WpfControl.BackgroundProperty, Brush(Panel)));
            style.Setters.Add(new WpfSetter(WpfControl.BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new WpfSetter(WpfControl.CursorProperty, WpfCursors.Hand));
            style.Setters.Add(new WpfSetter(WpfControl.FontSizeProperty, 14d));
            // Replacing the template removes the default button chrome. Border background is bound
            // to the button's own Background, so per-button fills for primary buttons, links and
            // highlighted navigation still show inside the rounded border.
            var template = new WpfControlTemplate(typeof(WpfButton));
            var border = new WpfFrameworkElementFactory(typeof(WpfBorder));
            border.SetValue(WpfBorder.CornerRadiusProperty, new WpfCornerRadius(10));
            border.SetBinding(WpfBorder.BackgroundProperty, new WpfBinding("Background") { RelativeSource = new WpfRelativeSource(WpfRelativeSourceMode.TemplatedParent) });
            var presenter = new WpfFrameworkElementFactory(typeof(WpfContentPresenter));
            presenter.SetValue(WpfFrameworkElement.MarginProperty, new Thickness(16, 12, 16, 12));
            presenter.SetValue(WpfFrameworkElement.HorizontalAlignmentProperty, WpfHorizontalAlignment.Center);

            border.AppendChild(presenter);
            template.VisualTree = border;
            style.Setters.Add(new WpfSetter(WpfControl.TemplateProperty, template));
            // Hover dims a button to 82% opacity, and disabled buttons drop to 45%.
            var hover = new WpfTrigger { Property = WpfUIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new WpfSetter(WpfControl.OpacityProperty, .82));
            style.Triggers.Add(hover);
            var disabled = new WpfTrigger { Property = WpfUIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new WpfSetter(WpfControl.OpacityProperty, .45));
            style.Triggers.Add(disabled);
            Resources[typeof(WpfButton)] = style;

            var inputs = new WpfStyle(typeof(WpfTextBox));
            inputs.Setters.Add(new WpfSetter(WpfControl.BackgroundProperty, Brush(Ink)));
            inputs.Setters.Add(new WpfSetter(WpfControl.ForegroundProperty, Brush(WpfColors.White)));
            inputs.Setters.Add(new WpfSetter(WpfControl.PaddingProperty, new Thickness(12)));
            inputs.Setters.Add(new WpfSetter(WpfControl.BorderBrushProperty, Brush(WpfMedia.Color.FromRgb(49, 76, 91))));
            inputs.Setters.Add(new WpfSetter(WpfControl.FontSizeProperty, 15d));
            Resources[typeof(WpfTextBox)] = inputs;
        }

        /// <summary>
        /// Primary buttons get the mint fill, dark text and a semi-bold weight. An async lambda
        /// passed as click becomes an async void delegate, so the caller has to handle its
        /// exceptions inside it.
        /// </summary>
        private WpfButton Button(string label, Action click, bool primary = false)
        {
            var button = new WpfButton { Content = label, Margin = new Thickness(0, 0, 10, 0) };
            if (primary)
            {
                button.Background = Brush(Mint); button.Foreground = Brush(Ink); button.FontWeight = WpfFontWeights.SemiBold;
            }
            button.Click += (_, _) => click();
            return button;
        }
        /// <summary>
        /// A button restyled as a transparent, mint, left-aligned text link. It keeps the shared
        /// template and click wiring.
        /// </summary>
        private WpfButton Link(string label, Action action)
        {
            var link = Button(label, action);
            link.Background = Brush(WpfColors.Transparent); link.Foreground = Brush(Mint); link.Padding = new Thickness(0); link.HorizontalAlignment = WpfHorizontalAlignment.Left;
            return link;
        }
        /// <summary>
        /// Rounded panel with a border and an 18 px bottom gap, used to group each block of a page.
        /// </summary>
        private static WpfBorder Card(WpfUIElement child)
        {
            return new WpfBorder
            {
                Child = child,
                Background = Brush(Panel),
                CornerRadius = new WpfCornerRadius(16),
                Padding = new Thickness(24),
                Margin = new Thickness(0, 0, 0, 18),
                BorderBrush = Brush(WpfMedia.Color.FromRgb(36, 65, 79)),
                BorderThickness = new Thickness(1),
            };
        }
        /// <summary>
        /// Every page starts with this call. It also places the shared banner right below the
        /// subtitle.
        /// </summary>
        private void TitleBlock(string title, string subtitle)
        {
            content.Children.Add(Text(title, 30, true)); content.Children.Add(Text(subtitle, 14, false, "#A9BDC7")); content.Children.Add(banner);
        }
        /// <summary>
        /// Rebuilds the whole page from the current state. Handlers call it after any change
        /// instead of patching controls, so the lists on a page always match preferences.
        /// </summary>
        private void Show(string value)
        {
            page = value; content.Children.Clear();
            // The current page gets a teal fill and mint text. The others get the sidebar color
            // and grey text.
            foreach (var pair in navigation) { pair.Value.Background = Brush(pair.Key == page ? WpfMedia.Color.FromRgb(31, 62, 69) : WpfMedia.Color.FromRgb(10, 28, 39)); pair.Value.Foreground = Brush(pair.Key == page ? Mint : WpfMedia.Color.FromRgb(160, 182, 194)); }
            switch (page) { case "services": Services(); break; case "games": Games(); break; case "diagnostics": Diagnostics(); break; case "settings": Settings(); break; default: Home(); break; }
        }
        /// <summary>
        /// Sets the banner text, with a salmon color for errors and mint otherwise. The text stays
        /// until the next call.
        /// </summary>
        private void Notice(string message, bool error = false) { banner.Text = message; banner.Foreground = Brush(error ? WpfMedia.Color.FromRgb(255, 183, 166) : Mint); }

        private void Home()
        {
            TitleBlock("Интернет в вашем ритме", "Выберите, что подключить через ТИХО. Всё остальное работает как обычно.");
            var hero = new WpfGrid { Height = 200 };
            // Viewbox shows only a horizontal strip of the image, from 58% to 88% of its height
            // (0.58 + 0.30), stretched to fill the 200 px banner at 70% opacity.
            hero.Background = new WpfImageBrush(new WpfBitmapImage(new WpfUri("pack://application:,,,/Assets/welcome.png")))
            {
                Stretch = WpfMedia.Stretch.UniformToFill,
                Viewbox = new WpfRect(0, 0.58, 1, 0.30),
                ViewboxUnits = WpfMedia.BrushMappingMode.RelativeToBoundingBox,
                AlignmentY = WpfMedia.AlignmentY.Center,
                Opacity = .70
            };
            var copy = new WpfStackPanel { Margin = new Thickness(26, 22, 26, 22) };
            copy.Children.Add(Text("Ваш спокойный\nмаршрут", 30, true, "#E9F2F5"));
            copy.Children.Add(Text("Для нужных сайтов, сервисов и игр", 14, false, "#E9F2F5"));
            hero.Children.Add(copy);
            content.Children.Add(new WpfBorder { Child = hero, CornerRadius = new WpfCornerRadius(16), ClipToBounds = true, Margin = new Thickness(0, 4, 0, 22) });
            // Without a key only the import card follows. The mode, exit and connect controls all
            // need a profile.
            if (profile == null) { ImportCard(); return; }
            var modeRow = new WpfGrid { Margin = new Thickness(0, 0, 0, 16) };
            modeRow.ColumnDefinitions.Add(new WpfColumnDefinition());
            modeRow.ColumnDefinitions.Add(new WpfColumnDefinition());
            // The third argument styles the button of the currently selected mode as primary.
            var game = Button("Только выбранное", () => ChangeMode("games"), preferences.Mode == "games");
            var vpn = Button("Весь интернет", () => ChangeMode("vpn"), preferences.Mode == "vpn");
            // The mode is locked while connected or starting, because the running broker was
            // started with preferences as they were then.
            game.IsEnabled = vpn.IsEnabled = !connected && !busy;
            WpfGrid.SetColumn(vpn, 1);
            modeRow.Children.Add(game); modeRow.Children.Add(vpn); content.Children.Add(modeRow);
            var stack = new WpfStackPanel();
            stateText = Text(connectionText, 24, true, "#E9F2F5");
            stack.Children.Add(stateText);
            stack.Children.Add(Text(profile.Name, 13, false, "#9FB7C3"));
            stack.Children.Add(Text(preferences.Mode == "games" ? "Через VPN: выбранные сервисы, домены и игры." : "Весь интернет проходит через ТИХО.", 14, false));
            // The default exit is saved as soon as it is picked.
            stack.Children.Add(ExitPicker(preferences.DefaultExit, value => { preferences.DefaultExit = value; Save(); }, !connected && !busy));
            // Label priority: connected beats busy, so a session whose connected event arrived
            // during start already shows the disconnect label. The Task from Toggle is discarded,
            // and Toggle reports its own errors through Error.
            connectButton = Button(connected ? "Отключить" : busy ? "Подключаем…" : "Подключить", () => _ = Toggle(), true);
            connectButton.Margin = new Thickness(0, 18, 0, 0); connectButton.IsEnabled = !busy;
            stack.Children.Add(connectButton);
            metricsText = Text("", 13, false, "#9FB7C3"); metricsText.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(metricsText);
            content.Children.Add(Card(stack));
            if (preferences.Mode == "games")
            {
                var quick = new WpfWrapPanel();
                quick.Children.Add(Button($"Сервисы и сайты · {preferences.Domains.Count}", () => Show("services")));
                quick.Children.Add(Button($"Игры · {preferences.Games.Count}", () => Show("games")));
                content.Children.Add(quick);
            }
        }
        /// <summary>
        /// Card for pasting a key. A PasswordBox keeps the key masked on screen.
        /// </summary>
        private void ImportCard()
        {
            var panel = new WpfStackPanel();
            panel.Children.Add(Text("Добавьте ваш ключ", 23, true)); panel.Children.Add(Text("Откройте кабинет → «Мои устройства» → «Получить ключ для приложения ТИХО». Ключ понадобится только один раз.", 14, false, "#ABC1CA"));
            var key = new WpfPasswordBox { Padding = new Thickness(12), FontSize = 16, Background = Brush(Ink), Foreground = Brush(WpfColors.White), BorderBrush = Brush(Mint) };
            panel.Children.Add(key);
            var row = new WpfWrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            row.Children.Add(Button("Добавить ключ", async () =>
            {
                // busy blocks a second submission while Redeem is running. key.Clear runs only
                // after a successful Redeem, so a rejected key stays in the box. The finally
                // always redraws Home, which replaces this card with the session controls once
                // profile is set.
                if (busy || preview) return; busy = true;
                try { var imported = await api.Redeem(key.Password); key.Clear(); Vault.Save(imported); profile = imported; Notice("Ключ сохранён на этом компьютере."); await Refresh(); }
                catch (Exception e) { Error(e); } finally { busy = false; Show("home"); }
            }, true));
            row.Children.Add(Button("Получить ключ ↗", () => Open("https://service.example/")));
            panel.Children.Add(row); content.Children.Add(Card(panel));
        }
        private void ChangeMode(string mode) { preferences.Mode = mode; Save(); Show("home"); }
        /// <summary>
        /// Combo of auto plus every known node, with each item's Tag holding the value passed to
        /// changed. Node health only changes the label, so unhealthy nodes remain selectable.
        /// </summary>
        private WpfComboBox ExitPicker(string selected, Action<string> changed, bool enabled = true)
        {
            var combo = new WpfComboBox { Margin = new Thickness(0, 4, 0, 8), Padding = new Thickness(10), FontSize = 14, Foreground = Brush(Ink), IsEnabled = enabled, MinWidth = 210 };
            combo.Items.Add(new WpfComboBoxItem { Foreground = Brush(Ink), Background = Brush(WpfColors.White), Content = "Автоматически · зарубежный сервер", Tag = "auto" });
            foreach (var node in nodes)
                combo.Items.Add(new WpfComboBoxItem
                {
                    Foreground = Brush(Ink), Background = Brush(WpfColors.White),
                    Content = node.Name + (node.Healthy ? "" : " · резерв при недоступности"),
                    Tag = node.Id.ToString()
                });
            // Keeps a stored exit that is no longer in nodes selectable. For example, with nodes 5
            // and 6 and selected "7", a placeholder tagged "7" is added.
            if (selected != "auto" && !nodes.Any(n => n.Id.ToString() == selected))
                combo.Items.Add(new WpfComboBoxItem
                {
                    Foreground = Brush(Ink), Background = Brush(WpfColors.White),
                    Content = "Сервер недоступен · выберите другой", Tag = selected
                });
            // First throws when nothing matches. The auto entry, the node entries and the
            // placeholder above together cover every possible selected value.
            combo.SelectedItem = combo.Items.Cast<WpfComboBoxItem>().First(x => (string)x.Tag == selected);
            // The handler is attached after the initial selection, so building the picker does not
            // trigger a save.
            combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is WpfComboBoxItem item) changed((string)item.Tag!); };
            return combo;
        }

        /// <summary>
        /// Domain list page. Adding, preset and remove buttons and the pickers are disabled while
        /// connected or busy.
        /// </summary>
        private void Services()
        {
            TitleBlock("Сервисы и сайты", "Добавьте домен — правило применяется и к его поддоменам.");
            var add = new WpfStackPanel();
            add.Children.Add(Text("Добавить сайт", 20, true));
            var input = new WpfTextBox { MinWidth = 220, ToolTip = "Например, example.com или https://example.com" };
            add.Children.Add(input);
            string choice = "auto";
            // choice is a captured local that the picker writes and the add button reads. Each
            // rebuild resets it to auto.
            add.Children.Add(ExitPicker(choice, v => choice = v, !connected && !busy));
            // Normalises the input with Validation.Domain and rejects the app's own domain and its
            // subdomains. It appends the rule and then validates all preferences. If validation
            // fails, the rule just appended is removed before rethrowing, so an invalid add leaves
            // preferences unchanged. Any error reaches the banner via Error.
            var addButton = Button("Добавить", () => { try { var d = Validation.Domain(input.Text); if (d == "service.example" || d.EndsWith(".service.example")) throw new FormatException("Служебный домен ТИХО добавлять не нужно."); preferences.Domains.Add(new DomainRule(d, choice)); try { Validation.Settings(preferences); } catch { preferences.Domains.RemoveAt(preferences.Domains.Count - 1); throw; } Save(); Show("services"); } catch (Exception e) { Error(e); } }, true);
            addButton.IsEnabled = !connected && !busy; add.Children.Add(addButton); content.Children.Add(Card(add));

            var presetRow = new WpfWrapPanel();
            (string label, string[] domains)[] presets = [
                ("YouTube", new[] { "youtube.com", "youtu.be", "googlevideo.com", "ytimg.com", "youtubei.googleapis.com" }),
                ("ChatGPT", new[] { "chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com", "oaistatsig.com", "cdn.openaimerge.com", "challenges.cloudflare.com", "cdn.workos.com", "forwarder.workos.com", "frontend-apps-multi-region.workos.com", "setup.workos.com", "images.workoscdn.com", "workos.imgix.net" }),
                ("Discord", ServicePresets.DiscordDomains),
                ("Instagram", new[] { "instagram.com", "cdninstagram.com" }),
                ("TikTok", new[] { "tiktok.com", "tiktokv.com", "tiktokcdn.com", "byteoversea.com", "ibytedtos.com" })
            ];
            foreach (var (label, domains) in presets)
            {
                // Adds only the preset domains not yet listed. The cap of 32 is checked against
                // the current count plus the missing ones: 30 rules and a five-domain preset with
                // two already present gives 30 + 3 = 33, which is refused. New domains take the
                // exit of the preset's first domain if that one is listed, otherwise auto.
                var preset = Button("+ " + label, () =>
                {
                    var missing = domains.Where(d => preferences.Domains.All(x => x.Domain != d)).ToArray();
                    if (preferences.Domains.Count + missing.Length > 32)
                    {
                        Notice($"Для набора «{label}» не хватает места. Удалите ненужные сайты и повторите.", true);
                        return;
                    }
                    var policy = preferences.Domains.FirstOrDefault(rule => rule.Domain == domains[0])?.Exit ?? "auto";
                    foreach (var domain in missing) preferences.Domains.Add(new DomainRule(domain, policy));
                    Save(); Show("services");
                    Notice(missing.Length == 0 ? "Этот набор уже добавлен." : $"Набор «{label}» добавлен.");
                });
                preset.IsEnabled = !connected && !busy;
                preset.Margin = new Thickness(0, 0, 8, 12);
                presetRow.Children.Add(preset);
            }
            content.Children.Add(presetRow);
            // Iterates a snapshot, because the remove handlers change the list. The handlers find
            // their rule by domain rather than by position, since positions shift after edits.
            foreach (var rule in preferences.Domains.ToArray())
            {
                var row = new WpfGrid();
                row.ColumnDefinitions.Add(new WpfColumnDefinition());
                row.ColumnDefinitions.Add(new WpfColumnDefinition { Width = GridLength.Auto });
                var stack = new WpfStackPanel();
                stack.Children.Add(Text(rule.Domain, 18, true));
                // The exit change replaces the list entry with a with-copy of the rule captured
                // when the row was built, then saves.
                stack.Children.Add(ExitPicker(rule.Exit, v =>
                {
                    var index = preferences.Domains.FindIndex(x => x.Domain == rule.Domain);
                    preferences.Domains[index] = rule with { Exit = v };
                    Save();
                }, !connected && !busy));
                row.Children.Add(stack);
                var remove = Button("Удалить", () => { preferences.Domains.RemoveAll(x => x.Domain == rule.Domain); Save(); Show("services"); });
                remove.IsEnabled = !connected && !busy;
                remove.VerticalAlignment = WpfVerticalAlignment.Top;
                WpfGrid.SetColumn(remove, 1);
                row.Children.Add(remove);
                content.Children.Add(Card(row));
            }
            // Collapsible help text, shown under the list.
            var note = new WpfExpander { Header = "Если у сервиса много доменов", Foreground = Brush(Mint), Content = Text("Готовые наборы можно дополнить. Сервис может использовать отдельные домены для входа, видео и файлов. Если браузер использует собственный защищённый DNS, выключите его для проверки выборочного режима. Общий IP может использоваться несколькими сайтами: они тоже попадут в этот маршрут.", 13, false, "#AAC1CC") };
            content.Children.Add(note);
            // While connected, the banner explains why the controls above are disabled.
            if (connected) Notice("Отключите ТИХО, чтобы изменить список.");
        }
        /// <summary>
        /// Game list page. Chosen games appear with their pickers first, followed by catalog games
        /// not yet chosen.
        /// </summary>
        private void Games()
        {
            TitleBlock("Игры · тестовый режим", "Добавьте игру и выберите сервер. Начните новую игровую сессию после подключения ТИХО.");
            var picker = Button("Добавить файл игры…", () =>
            {
                var dialog = new WpfOpenFileDialog { Filter = "Приложение Windows (*.exe)|*.exe", CheckFileExists = true };
                if (dialog.ShowDialog(this) != true) return;
                var name = Path.GetFileNameWithoutExtension(dialog.FileName);
                // A custom entry gets a fresh 32-hex-digit id. The file name without its extension
                // is both its display name and its single process name. The full path is kept for
                // launching.
                var rule = new ApplicationRule(Guid.NewGuid().ToString("N"), name, [name], "auto", dialog.FileName);
                // The 20-game cap is checked after the dialog, so the file is picked before the
                // full list is reported.
                if (preferences.Games.Count >= 20) { Notice("Можно добавить до 20 игр.", true); return; }
                preferences.Games.Add(rule); Save(); Show("games");
            });
            picker.IsEnabled = !connected && !busy; content.Children.Add(picker);
            foreach (var item in preferences.Games.ToArray())
            {
                var row = new WpfStackPanel();
                row.Children.Add(Text(item.Name, 20, true));
                row.Children.Add(ExitPicker(item.Exit, v =>
                {
                    var i = preferences.Games.FindIndex(x => x.Id == item.Id);
                    preferences.Games[i] = item with { Exit = v }; Save();
                }, !connected && !busy));
                var actions = new WpfWrapPanel();
                // Catalog entry with the same id, if any. Custom games have random ids, so they
                // never match and can launch only by file.
                var game = catalog.FirstOrDefault(g => g.Id == item.Id);
                // The launch button appears when there is either a stored file or a catalog
                // launcher id.
                if (item.Executable != null || game?.SteamId != null) actions.Children.Add(Button("Запустить игру ↗", () => Launch(item, game)));
                var remove = Button("Убрать", () => { preferences.Games.RemoveAll(x => x.Id == item.Id); Save(); Show("games"); });
                remove.IsEnabled = !connected && !busy; actions.Children.Add(remove); row.Children.Add(actions);
                content.Children.Add(Card(row));
            }
            content.Children.Add(Text("Каталог", 22, true));
            // Lists only catalog games not already chosen, matched by id. Adding one copies its
            // name and process list with exit auto.
            foreach (var game in catalog.Where(g => preferences.Games.All(x => x.Id != g.Id)))
            {
                var row = new WpfDockPanel();
                var add = Button("Добавить", () =>
                {
                    if (preferences.Games.Count >= 20)
                    {
                        Notice("Можно добавить до 20 игр.", true);
                        return;
                    }
                    preferences.Games.Add(new ApplicationRule(game.Id, game.Name, game.Processes, "auto", null)); Save(); Show("games");
                });
                add.IsEnabled = !connected && !busy; WpfDockPanel.SetDock(add, WpfDock.Right); row.Children.Add(add);
                row.Children.Add(Text(game.Name, 17, true));
                content.Children.Add(Card(row));
            }
            content.Children.Add(Text("Игровой режим пока проходит проверку. Он распознаёт соединения выбранных процессов и направляет их адреса через VPN. Первое соединение может начаться напрямую; начатый матч лучше не переключать. Низкий пинг зависит от провайдера и сервера игры.", 13, false, "#AAC1CC"));
        }
        /// <summary>
        /// Shows traffic counters and offers a connection check. Nothing on this page is disabled
        /// by busy or connected.
        /// </summary>
        private void Diagnostics()
        {
            TitleBlock("Диагностика", "Проверьте доступность сервиса и задержку до входа ТИХО.");
            var panel = new WpfStackPanel();
            panel.Children.Add(Text(connectionText, 22, true));
            panel.Children.Add(Text($"Получено: {Size(received)} · отправлено: {Size(sent)}", 14, false));
            var report = Text("Проверка не меняет сетевые настройки.", 14, false, "#AAC1CC");
            panel.Children.Add(report);
            var check = Button("Проверить соединение", async () =>
            {
                if (preview) return;
                report.Text = "Проверяем…";
                try
                {
                    var values = new List<long>();
                    using var ping = new Ping();
                    // Five pings 150 ms apart, each with a 1.5 s timeout. Failed or non-success
                    // replies are simply not counted. For example, replies of 40, 42 and 44 ms
                    // with two timeouts report 42 ms and 2 of 5 unanswered.
                    for (var i = 0; i < 5; i++)
                    {
                        try
                        {
                            var reply = await ping.SendPingAsync("service.example", 1500);
                            if (reply.Status == IPStatus.Success) values.Add(reply.RoundtripTime);
                        }
                        catch (PingException) { }
                        await Task.Delay(150);
                    }
                    // The account line comes from a separate status request after the pings. A
                    // failure there lands in the catch and replaces the whole report.
                    string account = profile == null ? "Ключ ещё не добавлен."
                        : (await api.Status(profile)).GetProperty("active").GetBoolean() ? "Подписка активна." : "Подписка неактивна.";
                    report.Text = account + "\n" + (values.Count == 0 ? "Сервер не отвечает на ICMP; это само по себе не означает отказ VPN." : $"До входа ТИХО: {values.Average():0} мс. Не ответили {5 - values.Count} из 5 запросов.") + "\nЭто задержка до входной ноды, а не пинг игрового сервера.";
                }
                catch (Exception e) { Error(e); report.Text = "Проверка не завершена."; }
            }, true);
            panel.Children.Add(check);
            panel.Children.Add(Text("Если сайты не открываются, отключите ТИХО и вернитесь к прежнему VPN. Журнал сохранится: проверять сбой с потерей связи не нужно.", 13, false, "#AAC1CC"));
            // The log folder is opened through the shell after a log_open entry is recorded.
            panel.Children.Add(Button("Открыть папку журнала", () => { if (preview) return; DiagnosticLog.Record("log_open", 0, 0, 0); Process.Start(new ProcessStartInfo(DiagnosticLog.Folder) { UseShellExecute = true }); }));
            content.Children.Add(Card(panel));
        }
        /// <summary>
        /// The tray preference, key removal, recovery and the packet option live here.
        /// </summary>
        private void Settings()
        {
            TitleBlock("Настройки", "Ключ хранится зашифрованным для вашего пользователя Windows.");
            var stack = new WpfStackPanel();
                var check = new WpfCheckBox { Content = "Сворачивать в область рядом с часами", IsChecked = preferences.MinimizeToTray, Foreground = Brush(WpfColors.White), Margin = new Thickness(0, 0, 0, 20) };
            // Uses Click rather than Checked, so the initial IsChecked set while building the page
            // does not trigger a save.
            check.Click += (_, _) => { preferences.MinimizeToTray = check.IsChecked == true; Save(); };
            stack.Children.Add(check);
            stack.Children.Add(Text(profile?.Name ?? "Устройство не добавлено", 19, true));
            stack.Children.Add(Button("Удалить ключ с компьютера", async () =>
            {
                if (busy) return;
                if (WpfMessageBox.Show(this, "Удалить сохранённый ключ? Подписка в кабинете останется.", "ТИХО", WpfMessageBoxButton.YesNo) != WpfMessageBoxResult.Yes) return;
                // Disconnect runs while profile is still set, because its cloud Sync returns early
                // without one. Clearing destinations drops the addresses collected for the removed
                // key.
                await Disconnect(); if (!preview) Vault.Forget(); profile = null; destinations.Clear(); Show("home");
            }));
            var restore = Button("Восстановить обычное подключение", async () =>
            {
                // Recovery starts its own broker, which then becomes the current one that OnBroker
                // listens to. It is refused while connected or busy so it cannot replace a live
                // session's broker; an earlier recovery's broker is released first.
                if (connected || busy) return; busy = true;
                try
                {
                    if (broker != null) { var previous = broker; broker = null; await previous.DisposeAsync(); }
                    // The handler passes the client along, so OnBroker drops events from this
                    // recovery broker once a later broker replaces it.
                    var client = new BrokerClient(); broker = client; client.Event += message => Dispatcher.InvokeAsync(() => OnBroker(client, message)); await client.Recover();
                }
                catch (Exception e) { Error(e); } finally { busy = false; }
            });
            restore.IsEnabled = !connected && !busy; restore.Margin = new Thickness(0, 16, 0, 16);
            stack.Children.Add(restore);
            // IsChecked is set in the initializer, before Checked and Unchecked are attached, so
            // building the page does not save.
            var smallPackets = new WpfCheckBox { Content = "Уменьшенные пакеты", IsChecked = preferences.SmallPackets, IsEnabled = !connected && !busy, Foreground = Brush(WpfColors.White), Margin = new Thickness(0, 8, 0, 8) };
            smallPackets.Checked += (_, _) => { preferences.SmallPackets = true; Save(); };
            smallPackets.Unchecked += (_, _) => { preferences.SmallPackets = false; Save(); };
            stack.Children.Add(smallPackets);
            stack.Children.Add(Text("Для сетей, в которых обычное подключение зависает. Этот режим может мешать Dota 2 и другим играм. Применяется при следующем подключении.", 13, false, "#AAC1CC"));
            stack.Children.Add(Text("Версия 0.1.7 beta · Windows 10/11 x64\nВ выборочном режиме остальной интернет идёт напрямую. При отключении ТИХО обычный интернет продолжает работать.\nПодключение использует официальный WireGuard. Администратор требуется только для сетевого компонента.", 13, false, "#AAC1CC"));
            content.Children.Add(Card(stack));
        }

        /// <summary>
        /// Connect path: guard, require at least one rule in selective mode, release any old
        /// broker, reset the route state, push preferences and wait for the cloud route
        /// (Sync(true)), then start a new broker and pump. Any failure shows the error and runs
        /// Disconnect to undo the partial setup. When already connected it disconnects instead.
        /// </summary>
        private async Task Toggle()
        {
            if (preview) return; if (connected) { await Disconnect(); return; }
            // busy is set before the redraw, so Home renders the connect button disabled with its
            // in-progress label.
            if (profile == null || busy) return; busy = true; connectionText = "Готовим подключение…"; Show("home");
            try
            {
                if (preferences.Mode == "games" && preferences.Games.Count == 0 && preferences.Domains.Count == 0)
                    throw new InvalidOperationException("Сначала добавьте сервис, домен или игру.");
                // A recovery's broker may still be current; it is released before the first sync,
                // so its late "stopped" cannot end this connection.
                if (broker != null) { var previous = broker; broker = null; await previous.DisposeAsync(); }
                destinations.Clear(); sentRoutes.Clear(); DiagnosticLog.Record("connect_begin", preferences.Domains.Count);
                // Runs before the broker exists, with destinations just cleared. It throws after
                // 40 unanswered polls, and the catch then disconnects.
                await Sync(true);
                var client = new BrokerClient(); broker = client;
                // Any earlier pump is disposed before a new one is made for this session.
                routePump?.Dispose(); routePump = new AsyncBatchPump(QuietSync, TimeSpan.FromMilliseconds(40));
                // Events are marshalled to the dispatcher and tagged with this client, so OnBroker
                // can ignore a replaced broker.
                client.Event += message => Dispatcher.InvokeAsync(() => OnBroker(client, message));
                await client.Start(profile, preferences);
            }
            catch (Exception e) { Error(e); await Disconnect(); }
            finally { busy = false; if (page == "home") Show("home"); }
        }
        /// <summary>
        /// Teardown order: stop the pump so no new QuietSync starts, drop the broker, reset the
        /// flags, then tell the cloud the session is inactive with Sync(false). A cloud failure
        /// there is swallowed, so the local reset still stands. Called from Toggle, the stopped
        /// event, key removal and closing.
        /// </summary>
        private async Task Disconnect()
        {
            routePump?.Dispose(); routePump = null;
            DiagnosticLog.Record("disconnect");
            // broker is cleared before disposal is awaited, so events arriving meanwhile fail the
            // reference check in OnBroker, and QuietSync's check fails too.
            if (broker != null) { var value = broker; broker = null; await value.DisposeAsync(); }
            connected = false; connectionText = "Не подключено";
            try
            {
                if (profile != null && !preview) await Sync(false);
            }
            catch { }
            if (page == "home") Show("home");
        }
        /// <summary>
        /// Handles one event on the UI thread by its Kind string. Unknown kinds are ignored.
        /// </summary>
        private void OnBroker(BrokerClient source, BrokerEvent message)
        {
            // Drops events from any client other than the current broker, including late ones from
            // a disposed session.
            if (!ReferenceEquals(source, broker)) return;
            switch (message.Kind)
            {
                case "connected":
                    // busy is reset here as well as in Toggle's finally block, because the broker
                    // can report "connected" before Start returns. This also marks the start of the
                    // 25 second grace period used by the "stats" handler below.
                    connected = true; busy = false; started = Environment.TickCount64; connectionText = "Подключено · ждём ответ сервера"; Show(page); break;
                case "stats":
                    received = message.Received; sent = message.Sent;
                    // The server counts as responding when the last handshake is less than 180 s
                    // old. A handshake at t=1000 seen at t=1150 is fresh; seen at t=1200 it is
                    // not, since 200 ≥ 180.
                    var respondedNow = message.Handshake > 0
                        && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - message.Handshake < 180;
                    // Without a fresh handshake the text keeps saying it is waiting for 25 s after
                    // connected, then switches to the no-response text.
                    connectionText = respondedNow
                        ? "Подключено"
                        : (Environment.TickCount64 - started > 25000 ? "Нет ответа сервера · проверьте соединение" : "Подключено · ждём ответ сервера");
                    if (stateText != null) stateText.Text = connectionText;
                    if (metricsText != null) metricsText.Text = $"↓ {Size(received)}     ↑ {Size(sent)}     {message.Routes} адресов";
                    break;
                case "destination":
                    // An event needs both an address and an exit. Once 512 addresses are held, new
                    // ones are dropped. TryAdd keeps the first exit seen for a repeated address.
                    if (message.Address == null || message.Exit == null || destinations.Count >= 512) break;
                    destinations.TryAdd(message.Address, message.Exit);
                    ScheduleDestinations();
                    break;
                case "diagnostic":
                    if (message.Stage != null) DiagnosticLog.Record(message.Stage, message.Count, message.Milliseconds);
                    break;
                // The error text from the broker is shown as is, with the null-forgiving operator
                // assuming it is present.
                case "error": DiagnosticLog.Record("broker_error"); Notice(message.Message!, true); break;
                case "recovered": Notice(message.Message!); break;
                // Clears the flags at once and starts Disconnect without awaiting it. Disconnect
                // then repeats those resets and the inactive cloud sync.
                case "stopped": connected = false; connectionText = "Не подключено"; _ = Disconnect(); break;
            }
        }
        /// <summary>
        /// Thin wrapper so the event handler and the heartbeat share one entry point. It does
        /// nothing when no pump exists.
        /// </summary>
        private void ScheduleDestinations()
        {
            routePump?.Request();
        }
        /// <summary>
        /// Pump work: syncs the current destinations to the cloud and waits for the route to be
        /// ready. It then sends only addresses not sent before, to the broker that was current when
        /// it began. If the broker changed, is not started or cancellation arrived, nothing is
        /// sent. Cancellation ends silently; other failures are logged and shown.
        /// </summary>
        private async Task QuietSync(CancellationToken cancellation)
        {
            // Captured once, so a broker swapped in during the awaits is detected by the reference
            // check below.
            var client = broker;
            if (client == null) return;
            try
            {
                var addresses = await Sync(true, true, cancellation);
                if (ReferenceEquals(broker, client) && client.Started && !cancellation.IsCancellationRequested)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Only addresses not yet in sentRoutes are sent, so repeated runs with an
                    // unchanged map send nothing.
                    var added = addresses.Where(address => !sentRoutes.Contains(address)).ToArray();
                    if (added.Length > 0)
                    {
                        await client.Send(new BrokerRequest("route_batch", null, null, null, null, added));
                        // Addresses are marked as sent only after Send returns, so a failed send
                        // leaves them to be sent on the next run.
                        sentRoutes.UnionWith(added);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception e) { DiagnosticLog.Record("sync_failed", 0, 0, e.HResult); Notice("Маршруты пока не обновились. " + SafeError(e), true); }
        }
        /// <summary>
        /// Posts preferences and a snapshot of destinations with the active flag. With active and
        /// wait, it polls status every 200 ms up to 40 times until route.revision equals the posted
        /// revision and status is ready, then returns the synced addresses. Otherwise it returns an
        /// empty array. On timeout it throws InvalidOperationException, whose text SafeError shows
        /// verbatim.
        /// </summary>
        private async Task<string[]> Sync(bool active, bool wait = true, CancellationToken cancellation = default)
        {
            if (profile == null || preview) return [];
            // The wait honours cancellation, so a cancelled pump run stops waiting behind a long
            // connect sync.
            await syncGate.WaitAsync(cancellation);
            try
            {
                // Snapshot taken inside the gate. Addresses that arrive later wait for the next
                // run.
                var entries = destinations.ToArray();
                var watch = Stopwatch.StartNew();
                var state = await api.Sync(profile, preferences, entries, active, cancellation);
                if (active && wait)
                {
                    // The revision from the sync response is the one the polled route must report
                    // back.
                    var revision = state.GetProperty("revision").GetString()!;
                    for (var attempt = 0; attempt < 40; attempt++)
                    {
                        var route = state.GetProperty("route");
                        if (route.TryGetProperty("revision", out var returned) && returned.GetString() == revision
                            && route.GetProperty("status").GetString() == "ready")
                        {
                            DiagnosticLog.Record("cloud_ready", entries.Length, watch.ElapsedMilliseconds);
                            return [.. entries.Select(item => item.Key)];
                        }
                        // The delay also honours cancellation, so Disconnect's pump disposal can
                        // end the polling between requests.
                        await Task.Delay(200, cancellation);
                        state = await api.Status(profile, cancellation);
                    }
                    throw new InvalidOperationException("Сервер ещё готовит маршруты. Попробуйте подключиться через несколько секунд.");
                }
                return [];
            }
            finally
            {
                // Released in finally, so a throw or a cancellation never leaves the gate held for
                // the next Sync.
                syncGate.Release();
            }
        }
        /// <summary>
        /// Reloads the node list and subscription state, then redraws the current page so the
        /// pickers show the new nodes.
        /// </summary>
        private async Task Refresh()
        {
            if (profile == null || preview) return;
            try
            {
                var state = await api.Status(profile);
                // A JSON null list becomes empty, leaving pickers with only auto and any
                // placeholders.
                nodes = JsonSerializer.Deserialize<List<ExitNode>>(state.GetProperty("nodes"), Json.Options) ?? [];
                // An inactive subscription only sets a warning; nothing else is blocked here.
                if (!state.GetProperty("active").GetBoolean()) Notice("Подписка закончилась. Продлите её в личном кабинете.", true);
                Show(page);
            }
            catch (Exception e) { Error(e); }
        }
        /// <summary>
        /// Persists preferences except in preview. A failure is shown rather than thrown, so
        /// callers carry on and redraw the page.
        /// </summary>
        private void Save() { if (!preview) try { Vault.Save(preferences); } catch (Exception e) { Error(e); } }
        private void Error(Exception e) => Notice(SafeError(e), true);
        /// <summary>
        /// InvalidOperationException and FormatException show their own messages, since the code
        /// here throws those with user-facing text. Win32Exception maps to the
        /// administrator-confirmation message, and anything else to a generic retry message.
        /// </summary>
        private static string SafeError(Exception e) => e is InvalidOperationException or FormatException
            ? e.Message
            : e is Win32Exception
            ? "Подключение не запущено: Windows не получила подтверждение администратора."
            : "Не удалось выполнить действие. Проверьте интернет и повторите.";
        /// <summary>
        /// Below 1 GiB the size is shown in MiB with one decimal, otherwise in GiB with two. For
        /// example, 5,242,880 bytes gives 5.0 MiB and 2,147,483,648 bytes gives 2.00 GiB, with the
        /// current culture's decimal separator.
        /// </summary>
        private static string Size(long n) => n < 1_073_741_824 ? $"{n / 1_048_576.0:0.0} МБ" : $"{n / 1_073_741_824.0:0.00} ГБ";
        /// <summary>
        /// Starts the shell only for the one exact link it compares against; any other string is
        /// ignored.
        /// </summary>
        private static void Open(string url) { if (url == "https://service.example/") Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        /// <summary>
        /// Prefers a stored executable, which must exist and end in .exe, started with its own
        /// folder as the working directory. Otherwise it uses the catalog launcher id through a
        /// rungameid URI, but only when that id is all ASCII digits. With neither it does nothing.
        /// Errors go to the banner.
        /// </summary>
        private void Launch(ApplicationRule rule, Game? game)
        {
            try
            {
                if (rule.Executable is { } file)
                {
                    if (!File.Exists(file) || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Файл игры не найден. Добавьте его заново.");
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file)! });
                }
                else if (game?.SteamId is { } id && id.All(char.IsAsciiDigit))
                    Process.Start(new ProcessStartInfo("steam://rungameid/" + id) { UseShellExecute = true });
            }
            catch (Exception e) { Error(e); }
        }
        /// <summary>
        /// The tray icon uses the icon associated with the running executable. Double-click and the
        /// open item both show, restore and activate the window.
        /// </summary>
        private void SetupTray()
        {
            tray = new NotifyIcon { Text = "ТИХО", Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!), Visible = true };
            tray.DoubleClick += (_, _) => Dispatcher.Invoke(() => { Show(); WindowState = Wpf.WindowState.Normal; Activate(); });
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Открыть ТИХО", null, (_, _) => Dispatcher.Invoke(() => { Show(); WindowState = Wpf.WindowState.Normal; Activate(); }));
            // Setting exitRequested before Close makes OnClosing disconnect and exit instead of
            // hiding to the tray.
            menu.Items.Add("Отключить и выйти", null, (_, _) => Dispatcher.Invoke(() => { exitRequested = true; Close(); }));
            tray.ContextMenuStrip = menu;
        }
        /// <summary>
        /// The first call always cancels the close. If connected with the tray preference on and no
        /// explicit exit, it only hides. Otherwise it marks closing, stops the heartbeat, awaits
        /// Disconnect, disposes the tray and Api, then calls Close again. That second call passes
        /// the closing check, and in preview the window closes at once.
        /// </summary>
        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            if (preview || closing) return;
            if (connected && preferences.MinimizeToTray && !exitRequested) { e.Cancel = true; Hide(); return; }
            e.Cancel = true; closing = true; heartbeat.Stop(); await Disconnect(); tray?.Dispose(); api.Dispose(); Close();
        }
        /// <summary>
        /// Uses the argument after --preview as the PNG output path. Without one nothing is written
        /// and the window stays open.
        /// </summary>
        private void RenderPreview()
        {
            var previewIndex = Array.IndexOf(arguments, "--preview");
            if (previewIndex < 0 || previewIndex + 1 >= arguments.Length) return;
            // Forces layout first, so ActualWidth and ActualHeight hold the rendered size rather
            // than zero.
            UpdateLayout();
            var visual = (WpfFrameworkElement)Content;
            // Renders the root grid at 96 DPI, so pixel size equals its layout size, for example
            // 1120 by 780 minus the window frame.
            var bitmap = new WpfRenderTargetBitmap((int)visual.ActualWidth, (int)visual.ActualHeight, 96, 96, WpfMedia.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new WpfPngBitmapEncoder();
            encoder.Frames.Add(WpfMedia.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites any existing file at that path. The window closes once the
            // image is saved.
            using var file = File.Create(arguments[previewIndex + 1]); encoder.Save(file);
            Close();
        }
    }
}
