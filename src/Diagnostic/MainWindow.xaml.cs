using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SelleDex.Diagnostic
{
    # region Report Model

    internal class DiagReport
    {
        public MachineInfo? machine { get; set; }
        public List<AutocadInfo>? autocad { get; set; }
        public List<BundleInfo>? bundles { get; set; }
        public SecuritySnapshot? security { get; set; }
        public List<string>? fixesApplied { get; set; }
        public string? hwid { get; set; }
        public string? savePath { get; set; }
        public int schemaVersion { get; set; } = 2;
        public string tool { get; set; } = "DiagnosticApp";
        public string toolVersion { get; set; } = "1.0";
        public string generatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    }

    internal class MachineInfo
    {
        public string? computerName { get; set; }
        public string? userName { get; set; }
        public string? osVersion { get; set; }
        public bool isAdmin { get; set; }
    }

    internal class AutocadInfo
    {
        public string? year { get; set; }
        public string? release { get; set; }
        public string? installPath { get; set; }
    }

    internal class BundleInfo
    {
        public string? location { get; set; }
        public string? name { get; set; }
        public string? path { get; set; }
        public string? appVersion { get; set; }
        public string? seriesMin { get; set; }
        public string? seriesMax { get; set; }
        public int dllCount { get; set; }
    }

    internal class SecuritySnapshot
    {
        public List<ProfileSnapshot> profiles { get; set; } = new();
    }

    internal class ProfileSnapshot
    {
        public string? release { get; set; }
        public string? productKey { get; set; }
        public string? profileName { get; set; }
        public int? secureLoad { get; set; }
        public int? projectAware { get; set; }
        public int? appAutoLoad { get; set; }
        public string? trustedPaths { get; set; }
    }

    # endregion

    public partial class MainWindow : Window
    {
        private readonly DiagReport _report = new();
        private string _shortId = string.Empty;
        private bool _autocadRunning = false;

        private const string EndpointUrl = "https://diag-support.example/api/diagnostics/install-report";
        private const string SupportEmail = "support@diag-support.example";

        public MainWindow()
        {
            InitializeComponent();
            // The window has no system title bar, so dragging is done by hand; DragMove throws if
            // the button is released in between, and that exception is ignored.
            MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
            Loaded += async (_, __) => await InitialScanAsync();
        }

        // ════════════════ ELEVATION ════════════════

        private void OnElevate(object sender, RoutedEventArgs e)
        {
            // Restarts the same executable through the shell "runas" verb and shuts down this
            // instance only after the start call returns; declining the prompt throws and leaves
            // this window open.
            try
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exePath)) return;
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                    Verb = "runas",
                };
                Process.Start(psi);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Élévation annulée : " + ex.Message, "Diagnostic", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ════════════════ INITIAL SCAN ════════════════

        private async Task InitialScanAsync()
        {
            AddCheck("system", "Système Windows", null, CheckStatus.Loading);
            AddCheck("autocad", "AutoCAD installé", null, CheckStatus.Loading);
            AddCheck("bundles", "Bundles SelleDex", null, CheckStatus.Loading);
            AddCheck("security", "Sécurité AutoCAD", null, CheckStatus.Loading);
            AddCheck("process", "Processus AutoCAD", null, CheckStatus.Loading);

            // Short pauses between checks let the loading state render before each result replaces
            // it.
            await Task.Delay(150);

            // System info
            try
            {
                var os = Environment.OSVersion.VersionString;
                UpdateCheck("system", $"{Environment.MachineName} · {os}", CheckStatus.Ok);
                _report.machine = new MachineInfo
                {
                    computerName = Environment.MachineName,
                    userName = Environment.UserName,
                    osVersion = os,
                    isAdmin = IsAdmin(),
                };
            }
            catch (Exception ex) { UpdateCheck("system", ex.Message, CheckStatus.Error); }

            await Task.Delay(100);

            // AutoCAD
            var foundAcs = DetectAutoCAD();
            _report.autocad = foundAcs;
            if (foundAcs.Count == 0)
                UpdateCheck("autocad", "Aucune installation AutoCAD 2024-2026 détectée", CheckStatus.Error);
            else
                UpdateCheck("autocad", string.Join(", ", foundAcs.Select(a => "AutoCAD " + a.year)), CheckStatus.Ok);

            await Task.Delay(100);

            // Bundles
            var bundles = DetectBundles();
            _report.bundles = bundles;

            if (bundles.Count == 0)
                UpdateCheck("bundles", "Aucun bundle SelleDex trouvé — installation incomplète ou échouée", CheckStatus.Error);
            else
            {
                // Groups by location for the detail text. For example, two bundles in AppData and
                // one in ProgramData read "2 dans AppData, 1 dans ProgramData".
                var locs = string.Join(", ", bundles.GroupBy(b => b.location).Select(g => $"{g.Count()} dans {g.Key}"));
                var ac2026 = foundAcs.Any(a => a.year == "2026");
                var inPF = bundles.Any(b => b.location == "ProgramFiles");
                // With AutoCAD 2026 installed, a warning is shown only when none of the bundles
                // lie in Program Files.
                if (ac2026 && !inPF)
                    UpdateCheck("bundles", $"{bundles.Count} bundle(s) — mais hors de Program Files (risque AC 2026)", CheckStatus.Warn);
                else
                    UpdateCheck("bundles", $"{bundles.Count} bundle(s) trouvé(s) · {locs}", CheckStatus.Ok);
            }

            await Task.Delay(100);

            // Security
            var sec = ReadSecuritySnapshot();
            _report.security = sec;
            if (sec.profiles.Count == 0)
                UpdateCheck("security", "Aucun profil AutoCAD lisible", CheckStatus.Warn);
            else
            {
                // The warning appears if any single profile has SECURELOAD 2 together with
                // PROJECTAWARE 1.
                var lockMode = sec.profiles.Any(p => p.secureLoad == 2 && p.projectAware == 1);
                if (lockMode)
                    UpdateCheck("security", "Mode Project Aware actif — DLL non signées potentiellement bloquées", CheckStatus.Warn);
                else
                    UpdateCheck("security", $"{sec.profiles.Count} profil(s) AutoCAD analysé(s)", CheckStatus.Ok);
            }

            await Task.Delay(100);

            // Process
            var acadCount = Process.GetProcessesByName("acad").Length;
            // Stored for the fix routines that refuse to move or delete bundles while AutoCAD
            // runs.
            _autocadRunning = acadCount > 0;
            if (_autocadRunning)
            {
                UpdateCheck("process", "AutoCAD est ouvert — il doit être fermé avant la réparation", CheckStatus.Warn);
                panelAcadAlert.Visibility = Visibility.Visible;
                txtAcadAlert.Text = $"AutoCAD ({acadCount} processus) doit être fermé avant que les réparations puissent s\'appliquer.";
            }
            else
                UpdateCheck("process", "AutoCAD est fermé — prêt pour la réparation", CheckStatus.Ok);

            txtScanStatus.Text = "Analyse terminée";
            txtScanStatus.Foreground = (Brush)FindResource("SuccessLightBrush");

            // Repair is enabled only after all checks have finished, because the fixes use the
            // bundle and profile lists gathered here.
            btnRepair.IsEnabled = true;
            if (_report.machine?.isAdmin != true)
            {
                btnElevate.Visibility = Visibility.Visible;
                btnRepair.ToolTip = "Sans droits administrateur, certaines réparations seront sautées (migration Program Files notamment).";
            }
        }

        // ════════════════ DETECTIONS ════════════════

        private List<AutocadInfo> DetectAutoCAD()
        {
            var list = new List<AutocadInfo>();
            // Each entry pairs a product year with its registry release key. A year is reported at
            // most once, from the first product key whose AcadLocation contains acad.exe.
            var rels = new[] { ("2024", "R24.3"), ("2025", "R25.0"), ("2026", "R25.1"), ("2027", "R26.0") };

            foreach (var (year, rel) in rels)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\AutoCAD\{rel}");
                    if (key != null)
                    {
                        foreach (var pKey in key.GetSubKeyNames())
                        {
                            using var sub = key.OpenSubKey(pKey);
                            var loc = sub?.GetValue("AcadLocation") as string;
                            if (!string.IsNullOrEmpty(loc) && File.Exists(Path.Combine(loc, "acad.exe")))
                            {
                                list.Add(new AutocadInfo { year = year, release = rel, installPath = loc });
                                break;
                            }
                        }
                    }
                    // Fallback when the registry gives nothing: the default install folder for
                    // that year, checked only if the registry loop did not already add the year.
                    var defaultExe = $@"C:\Program Files\Autodesk\AutoCAD {year}\acad.exe";
                    if (!list.Any(a => a.year == year) && File.Exists(defaultExe))
                        list.Add(new AutocadInfo { year = year, release = rel, installPath = Path.GetDirectoryName(defaultExe) ?? "" });
                }
                catch { }
            }
            return list;
        }

        private List<BundleInfo> DetectBundles()
        {
            var roots = new[]
            {
                ("ProgramFiles", Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Autodesk\ApplicationPlugins")),
                ("ProgramData", Environment.ExpandEnvironmentVariables(@"%ProgramData%\Autodesk\ApplicationPlugins")),
                ("AppData", Environment.ExpandEnvironmentVariables(@"%AppData%\Autodesk\ApplicationPlugins")),
            };
            var names = new[] { "SelleDex.bundle", "ElectroSchema.bundle", "ElectroBlocs.bundle" };
            var result = new List<BundleInfo>();

            foreach (var (loc, root) in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var n in names)
                {
                    var p = Path.Combine(root, n);
                    if (!Directory.Exists(p)) continue;
                    var pkg = Path.Combine(p, "PackageContents.xml");
                    var bundle = new BundleInfo { location = loc, name = n, path = p };
                    if (File.Exists(pkg))
                    {
                        try
                        {
                            var xml = File.ReadAllText(pkg);
                            // The attributes are read with regular expressions rather than an XML
                            // parser, so the first match anywhere in the file is taken. Attributes
                            // that are not found stay null.
                            var m = Regex.Match(xml, "AppVersion=\"([^\"]+)\"");
                            var sMin = Regex.Match(xml, "SeriesMin=\"([^\"]+)\"");
                            var sMax = Regex.Match(xml, "SeriesMax=\"([^\"]+)\"");
                            if (m.Success) bundle.appVersion = m.Groups[1].Value;
                            if (sMin.Success) bundle.seriesMin = sMin.Groups[1].Value;
                            if (sMax.Success) bundle.seriesMax = sMax.Groups[1].Value;
                        }
                        catch { }
                    }
                    var contentsDir = Path.Combine(p, "Contents");
                    if (Directory.Exists(contentsDir))
                        bundle.dllCount = Directory.EnumerateFiles(contentsDir, "*.dll", SearchOption.AllDirectories).Count();
                    // A bundle folder is listed even without PackageContents.xml or Contents, with
                    // null versions and dllCount 0.
                    result.Add(bundle);
                }
            }
            return result;
        }

        private SecuritySnapshot ReadSecuritySnapshot()
        {
            var snap = new SecuritySnapshot();
            try
            {
                using var root = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
                if (root == null) return snap;
                foreach (var rel in root.GetSubKeyNames())
                {
                    // Only subkeys shaped like "R<digits>.<digits>" are treated as releases.
                    if (!Regex.IsMatch(rel, @"^R\d+\.\d+$")) continue;
                    using var relKey = root.OpenSubKey(rel);
                    if (relKey == null) continue;
                    foreach (var pKey in relKey.GetSubKeyNames())
                    {
                        using var profiles = relKey.OpenSubKey(pKey + @"\Profiles");
                        if (profiles == null) continue;
                        foreach (var p in profiles.GetSubKeyNames())
                        {
                            // One snapshot is kept per release, product key and profile. Values
                            // that are missing or not integers are stored as null through AsInt.
                            var snapshot = new ProfileSnapshot { release = rel, productKey = pKey, profileName = p };
                            using (var vars = profiles.OpenSubKey(p + @"\Variables"))
                            {
                                if (vars != null)
                                {
                                    snapshot.secureLoad = AsInt(vars.GetValue("SECURELOAD"));
                                    snapshot.projectAware = AsInt(vars.GetValue("PROJECTAWARE"));
                                    snapshot.appAutoLoad = AsInt(vars.GetValue("APPAUTOLOAD"));
                                }
                            }
                            using (var general = profiles.OpenSubKey(p + @"\General"))
                                if (general != null)
                                    snapshot.trustedPaths = general.GetValue("TrustedPaths") as string;
                            snap.profiles.Add(snapshot);
                        }
                    }
                }
            }
            catch { }
            return snap;
        }

        /// <summary>
        /// Parses through ToString, so both DWORD and string registry values become ints; anything
        /// else becomes null.
        /// </summary>
        private static int? AsInt(object? v) => v != null && int.TryParse(v.ToString(), out var n) ? n : null;

        private static bool IsAdmin()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ════════════════ UI HELPERS ════════════════

        private enum CheckStatus { Loading, Ok, Warn, Error }

        private void AddCheck(string id, string title, string? detail, CheckStatus status)
        {
            var row = new Border
            {
                Tag = id,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("StrokeBrush"),
                Background = (Brush)FindResource("BgGlassBrush"),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new Border
            {
                Tag = "dot",
                Width = 12, Height = 12,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);

            var col = new StackPanel();
            Grid.SetColumn(col, 1);
            col.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextHiBrush"),
            });
            var sub = new TextBlock
            {
                Tag = "sub",
                FontSize = 11.5,
                Foreground = (Brush)FindResource("TextLoBrush"),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = detail ?? "Analyse en cours…",
            };
            col.Children.Add(sub);
            g.Children.Add(col);
            row.Child = g;
            panelChecks.Children.Add(row);
            ApplyCheckStatus(row, status);
        }

        private void UpdateCheck(string id, string detail, CheckStatus status)
        {
            foreach (var c in panelChecks.Children)
            {
                // Rows are found by the id stored in Tag; an unknown id changes nothing.
                if (c is Border b && (string?)b.Tag == id)
                {
                    // Relies on the layout built in AddCheck: the second child of the grid is the
                    // text column, and the detail line is tagged "sub".
                    if (b.Child is Grid g && g.Children.Count >= 2 && g.Children[1] is StackPanel col)
                    {
                        foreach (var child in col.Children)
                            if (child is TextBlock t && (string?)t.Tag == "sub") t.Text = detail;
                    }
                    ApplyCheckStatus(b, status);
                    return;
                }
            }
        }

        /// <summary>
        /// Loading and any other unlisted status fall to the default branch and get the primary
        /// colour.
        /// </summary>
        private void ApplyCheckStatus(Border row, CheckStatus s)
        {
            Brush dotBrush;
            Brush strokeBrush;
            switch (s)
            {
                case CheckStatus.Ok:
                    dotBrush = (Brush)FindResource("SuccessGradient");
                    strokeBrush = (Brush)FindResource("StrokeBrush");
                    break;
                case CheckStatus.Warn:
                    dotBrush = (Brush)FindResource("WarnBrush");
                    strokeBrush = new SolidColorBrush(Color.FromRgb(120, 70, 20));
                    break;
                case CheckStatus.Error:
                    dotBrush = (Brush)FindResource("DangerGradient");
                    strokeBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0x1D, 0x1D));
                    break;
                default:
                    dotBrush = (Brush)FindResource("PrimaryLightBrush");
                    strokeBrush = (Brush)FindResource("StrokeBrush");
                    break;
            }
            row.BorderBrush = strokeBrush;
            if (row.Child is Grid g)
                foreach (var child in g.Children)
                    if (child is Border dot && (string?)dot.Tag == "dot") dot.Background = dotBrush;
        }

        private async void OnKillAutoCAD(object sender, RoutedEventArgs e)
        {
            btnKillAcad.IsEnabled = false;
            var acads = Process.GetProcessesByName("acad");
            // If AutoCAD has already exited, the alert is hidden without asking for confirmation.
            if (acads.Length == 0) { HideAcadAlert(); return; }
            var r = MessageBox.Show(this,
                $"Fermer {acads.Length} processus AutoCAD ?\n\nSauvegardez vos dessins avant.\nLes fichiers non sauvegardés seront perdus.",
                "Confirmation — Fermer AutoCAD", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) { btnKillAcad.IsEnabled = true; return; }
            foreach (var p in acads) { try { p.CloseMainWindow(); } catch { } }
            // Gives AutoCAD 2.5 seconds to close normally, so it can prompt about unsaved
            // drawings, before the process trees that are still running are killed.
            await Task.Delay(2500);
            foreach (var p in Process.GetProcessesByName("acad"))
                try { p.Kill(entireProcessTree: true); } catch { }
            await Task.Delay(800);
            // Success is judged by a fresh process query, not by the return values of the close or
            // kill calls.
            if (Process.GetProcessesByName("acad").Length == 0)
            {
                _autocadRunning = false;
                HideAcadAlert();
                UpdateCheck("process", "AutoCAD fermé avec succès", CheckStatus.Ok);
            }
            else
            {
                btnKillAcad.IsEnabled = true;
                MessageBox.Show(this, "Impossible de fermer tous les processus AutoCAD.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void HideAcadAlert() => panelAcadAlert.Visibility = Visibility.Collapsed;

        private async void OnDiagOnly(object sender, RoutedEventArgs e) => await RunDiagAsync(noFix: true);
        private async void OnDiagnoseAndRepair(object sender, RoutedEventArgs e) => await RunDiagAsync(noFix: false);

        private async Task RunDiagAsync(bool noFix)
        {
            pageDetect.Visibility = Visibility.Collapsed;
            pageRun.Visibility = Visibility.Visible;
            txtRunTitle.Text = noFix ? "Diagnostic en cours…" : "Diagnostic et réparation en cours…";
            txtRunSub.Text = "Ne fermez pas cette fenêtre — quelques secondes.";

            var fixes = new List<string>();
            try
            {
                await Step("Analyse complète du système", 10);
                await Step("Détection AutoCAD et bundles", 22);
                if (!noFix)
                {
                    // The order matters: the DLLs are unblocked before the load variables are
                    // relaxed, and the migration to Program Files runs before the duplicate
                    // cleanup, because the bundle list is not refreshed between steps and the
                    // cleanup could otherwise delete the copy the migration copies from. All of
                    // them finish before the report is built, so fixesApplied lists what actually
                    // changed.
                    await Step("Déblocage des DLL (Mark-of-the-Web)", 35, () => fixes.AddRange(FixMotW()));
                    await Step("Correction des variables APPAUTOLOAD / SECURELOAD", 60, () => fixes.AddRange(FixSecureLoad()));
                    await Step("Migration des bundles vers Program Files", 67, () => fixes.AddRange(FixMoveToProgramFiles()));
                    await Step("Suppression des bundles dupliqués", 74, () => fixes.AddRange(FixDuplicateBundles()));
                    await Step("Vérification des emplacements approuvés (lecture seule)", 80, () => { });
                }
                await Step("Préparation du rapport", 92);
                // The fixes must be stored before UploadAsync, because the verdict and the
                // "fixes=" note are computed from fixesApplied during the upload.
                _report.fixesApplied = fixes;
                await UploadAsync();
                await Step("Terminé", 100);
            }
            catch (Exception ex) { AppendLog("Erreur fatale: " + ex.Message); }

            pageRun.Visibility = Visibility.Collapsed;
            pageDone.Visibility = Visibility.Visible;
            int bCount = _report.bundles?.Count ?? 0;
            int fCount = fixes.Count;
            AddSummaryRow("Bundles détectés", bCount.ToString());
            AddSummaryRow("Réparations appliquées", fCount.ToString());
            AddSummaryRow("AutoCAD installé", _report.autocad?.Count > 0 ? string.Join(", ", _report.autocad.Select(a => a.year)) : "—");
            // An empty code means the upload failed or the server reply had no shortId; the done
            // page then switches to the warning icon and suggests sending the report by email.
            if (string.IsNullOrEmpty(_shortId))
            {
                txtShortId.Text = "Hors-ligne";
                txtDoneSub.Text = "Le rapport n'a pas pu être envoyé. Cliquez « Envoyer au support » pour transmettre le fichier par email.";
                doneIcon.Text = "!";
                doneCircle.Background = (Brush)FindResource("WarnBrush");
            }
            else
            {
                txtShortId.Text = _shortId.ToUpper();
            }
            // The restart notice appears only when at least one fix message was produced.
            if (fCount > 0) panelRestartAC.Visibility = Visibility.Visible;
        }

        private async Task Step(string label, double pct, Action? action = null)
        {
            // Label, percentage and log line are updated on the UI thread before the optional
            // action starts, so the user sees which step is running while it works.
            await Dispatcher.InvokeAsync(() =>
            {
                txtRunCurrent.Text = label;
                txtRunPct.Text = ((int)pct).ToString() + "%";
                progressBar.Value = pct;
                AppendLog("› " + label);
            });
            // The fix runs on a thread-pool thread. The fix methods are lazy iterators, so their
            // registry and file work happens only when AddRange inside this action enumerates
            // them, not when the method is called.
            if (action != null) await Task.Run(action);
            // A fixed pause after every step keeps each label visible; the whole run with repairs
            // adds about 2 seconds of delay.
            await Task.Delay(220);
        }

        private void AppendLog(string line)
        {
            var ts = DateTime.Now.ToString("HH:mm:ss");
            // Appends to a single TextBlock and scrolls to the end; this must run on the UI
            // thread.
            txtLog.Text += $"[{ts}]  {line}\n";
            logScroll.ScrollToBottom();
        }

        private void AddSummaryRow(string label, string value)
        {
            var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var l = new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)FindResource("TextLoBrush") };
            var v = new TextBlock { Text = value, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextHiBrush") };
            Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
            g.Children.Add(l); g.Children.Add(v);
            panelSummary.Children.Add(g);
        }

        // ════════════════ FIXES ════════════════

        private IEnumerable<string> FixMotW()
        {
            if (_report.bundles == null) yield break;
            int count = 0;
            foreach (var b in _report.bundles)
            {
                var contentsDir = Path.Combine(b.path!, "Contents");
                if (!Directory.Exists(contentsDir)) continue;
                foreach (var dll in Directory.EnumerateFiles(contentsDir, "*.dll", SearchOption.AllDirectories))
                {
                    // Deleting the ":Zone.Identifier" alternate data stream clears the
                    // downloaded-file mark on the DLL. DeleteFile reports failure through its
                    // return value, not an exception, so count rises only for the DLLs whose
                    // stream was deleted, not for ones that had no such stream.
                    try { if (DeleteAlternateDataStream(dll + ":Zone.Identifier")) count++; }
                    catch { }
                }
            }
            // Yields nothing when no stream was deleted, so the fixes list and the restart notice
            // are not affected when nothing was unblocked.
            if (count > 0) yield return $"DLL débloquées (MotW) : {count}";
        }

        private static bool DeleteAlternateDataStream(string adsPath)
        {
            return DeleteFile(adsPath);
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string name);

        private IEnumerable<string> FixTrustedPaths()
        {
            if (_report.security == null) yield break;
            int count = 0;
            var paths = new List<string>();
            if (_report.bundles != null)
                foreach (var b in _report.bundles)
                {
                    paths.Add(b.path!);
                    var c = Path.Combine(b.path!, "Contents");
                    if (Directory.Exists(c)) paths.Add(c);
                }
            foreach (var p in _report.security.profiles)
            {
                if (!Regex.IsMatch(p.release!, @"^R(25\.0|25\.1|26\.0)$")) continue;
                try
                {
                    using var gKey = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Autodesk\AutoCAD\{p.release}\{p.productKey}\Profiles\{p.profileName}\General", writable: true);
                    if (gKey == null) continue;
                    // Empty entries are dropped before merging, so ";;" or a trailing ";" in the
                    // stored value does not create blank paths.
                    var existing = (gKey.GetValue("TrustedPaths") as string ?? "").Split(';').Where(x => x.Length > 0).ToList();
                    bool changed = false;
                    foreach (var path in paths)
                    {
                        // The match is exact and case-sensitive, so a path already present with
                        // different casing is added again.
                        if (!existing.Contains(path)) { existing.Add(path); changed = true; }
                    }
                    // The value is rewritten only when something was added, and count is the
                    // number of profiles changed, not paths added.
                    if (changed)
                    {
                        gKey.SetValue("TrustedPaths", string.Join(";", existing), RegistryValueKind.String);
                        count++;
                    }
                }
                catch { }
            }
            if (count > 0) yield return $"TRUSTEDPATHS étendu sur {count} profil(s)";
        }

        private IEnumerable<string> FixSecureLoad()
        {
            if (_report.security == null) yield break;
            int relax = 0, appAuto = 0;
            foreach (var p in _report.security.profiles)
            {
                // Only releases R25.0, R25.1 and R26.0 are changed; other release keys read during
                // the scan are skipped.
                if (!Regex.IsMatch(p.release!, @"^R(25\.0|25\.1|26\.0)$")) continue;
                try
                {
                    using var vKey = Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Autodesk\AutoCAD\{p.release}\{p.productKey}\Profiles\{p.profileName}\Variables", writable: true);
                    if (vKey == null) continue;
                    // Only profiles with SECURELOAD 2 and PROJECTAWARE other than 1 are lowered to
                    // 1. Profiles in the combination the scan reports as a lock (2 and 1) are left
                    // unchanged.
                    if (p.secureLoad == 2 && p.projectAware != 1)
                    {
                        vKey.SetValue("SECURELOAD", 1, RegistryValueKind.DWord);
                        relax++;
                    }
                    // Raises APPAUTOLOAD to 14 only when a value was read and is lower; a missing
                    // value (null) is never written.
                    if (p.appAutoLoad != null && p.appAutoLoad < 14)
                    {
                        vKey.SetValue("APPAUTOLOAD", 14, RegistryValueKind.DWord);
                        appAuto++;
                    }
                }
                catch { }
            }
            // Counters are per profile, so one profile can add to both messages.
            if (relax > 0) yield return $"SECURELOAD 2→1 sur {relax} profil(s)";
            if (appAuto > 0) yield return $"APPAUTOLOAD →14 sur {appAuto} profil(s)";
        }

        private IEnumerable<string> FixDuplicateBundles()
        {
            if (_report.bundles == null) yield break;
            // Nothing is removed while AutoCAD was seen running, because its files may be loaded.
            if (_autocadRunning) yield break;

            var names = new[] { "SelleDex.bundle", "ElectroSchema.bundle", "ElectroBlocs.bundle" };
            bool has2026Install = _report.autocad?.Any(a => a.year == "2026") == true;
            int removed = 0;
            var toElevate = new List<string>();

            foreach (var name in names)
            {
                var group = _report.bundles.Where(b => b.name == name).ToList();
                if (group.Count < 2) continue;

                bool isBlocs = name.StartsWith("ElectroBlocs", StringComparison.OrdinalIgnoreCase);
                string? keeper = null;
                // For ElectroSchema and SelleDex, when AutoCAD 2026 is installed, the Program
                // Files copy is kept. Otherwise the AppData copy is kept, and failing that the
                // first one found. ElectroBlocs always takes the AppData-then-first rule.
                if (!isBlocs && has2026Install)
                    keeper = group.FirstOrDefault(b => b.location == "ProgramFiles")?.path;
                keeper ??= group.FirstOrDefault(b => b.location == "AppData")?.path
                          ?? group[0].path;

                foreach (var b in group)
                {
                    if (string.Equals(b.path, keeper, StringComparison.OrdinalIgnoreCase)) continue;
                    bool needsAdmin = RequiresAdminToDelete(b.path!);
                    try
                    {
                        if (Directory.Exists(b.path)) Directory.Delete(b.path!, recursive: true);
                        // A directory that is gone after the attempt counts as removed. One that
                        // stays is queued for the elevated batch only if it lies under a protected
                        // root; a user-profile copy that fails to delete is left alone.
                        if (!Directory.Exists(b.path!)) { removed++; continue; }
                        if (needsAdmin) toElevate.Add(b.path!);
                    }
                    catch
                    {
                        if (needsAdmin) toElevate.Add(b.path!);
                    }
                }
            }

            if (toElevate.Count > 0)
            {
                removed += DeleteDirsElevatedBatch(toElevate).removed;
            }

            if (removed > 0) yield return $"Bundles dupliqués supprimés : {removed} copie(s)";
        }

        private static bool RequiresAdminToDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var pf = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%");
            var pfx86 = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%");
            var pd = Environment.ExpandEnvironmentVariables(@"%ProgramData%");
            // The check is a prefix test on the expanded environment paths plus a fixed folder, so
            // any path under these roots is treated as needing administrator rights.
            return path.StartsWith(pf, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(pfx86, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(pd, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(@"C:\Autodesk\", StringComparison.OrdinalIgnoreCase);
        }

        private static (int removed, int stillPresent) DeleteDirsElevatedBatch(IEnumerable<string> dirs)
        {
            // Directories already gone are dropped and case-insensitive duplicates are merged, so
            // the same bundle listed twice produces one rmdir. An empty list returns (0, 0)
            // without starting a process.
            var unique = dirs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (unique.Count == 0) return (0, 0);

            // Directories containing a double quote or a percent sign are left out of the command
            // line, so they stay on disk and are counted as still present below. Paths are joined
            // with " & ", so each rmdir runs even when an earlier one fails.
            var script = string.Join(" & ", unique.Where(d => d.IndexOfAny(new[] { '"', '%' }) < 0).Select(d => $"rmdir /s /q \"{d}\""));
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + script)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                // Waits at most 30 seconds for the elevated shell; a declined elevation prompt
                // throws and is swallowed, and the result is then decided only by the existence
                // check that follows.
                Process.Start(psi)?.WaitForExit(30000);
            }
            catch { }

            // Counts are based on what exists afterwards, not on the command's exit code. For
            // example, 3 unique directories of which 1 survives give (2, 1).
            int removed = 0, stuck = 0;
            foreach (var d in unique)
            {
                if (Directory.Exists(d)) stuck++; else removed++;
            }
            return (removed, stuck);
        }

        private IEnumerable<string> FixMoveToProgramFiles()
        {
            if (_report.autocad?.Any(a => a.year == "2026") != true) yield break;
            if (_report.bundles == null) yield break;
            // Same guard as for duplicates: the bundle folders are never moved while AutoCAD was
            // seen running.
            if (_autocadRunning) yield break;

            var pfParent = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Autodesk\ApplicationPlugins");
            int deployed = 0, removed = 0;
            var leftover = new List<string>();

            foreach (var group in _report.bundles.GroupBy(x => x.name))
            {
                var all = group.ToList();
                var pfEntry = all.FirstOrDefault(s => s.location == "ProgramFiles");
                var target = Path.Combine(pfParent, group.Key!);

                // When no Program Files copy of this bundle exists, the first detected copy is
                // deployed. A leftover target under a protected root is only queued for deletion
                // and not overwritten, so deployment is skipped for that bundle in this pass.
                if (pfEntry == null)
                {
                    var src = all.First();
                    // If the Program Files parent cannot be created (usually because of missing
                    // rights), this bundle is skipped entirely and its other copies are not
                    // deleted.
                    try { Directory.CreateDirectory(pfParent); }
                    catch { continue; }
                    try
                    {
                        if (Directory.Exists(target))
                        {
                            if (RequiresAdminToDelete(target)) leftover.Add(target);
                            else Directory.Delete(target, recursive: true);
                        }
                        if (!Directory.Exists(target))
                        {
                            CopyDir(src.path!, target);
                            deployed++;
                        }
                    }
                    catch { continue; }
                }

                // After a successful deploy, or when a Program Files copy was already present,
                // every copy outside Program Files is deleted, so that Program Files holds the
                // only remaining one.
                foreach (var b in all)
                {
                    if (string.Equals(b.location, "ProgramFiles", StringComparison.OrdinalIgnoreCase)) continue;
                    bool needsAdmin = RequiresAdminToDelete(b.path!);
                    try
                    {
                        if (Directory.Exists(b.path)) Directory.Delete(b.path!, recursive: true);
                        if (!Directory.Exists(b.path!)) { removed++; continue; }
                        if (needsAdmin) leftover.Add(b.path!);
                    }
                    catch
                    {
                        if (needsAdmin) leftover.Add(b.path!);
                    }
                }
            }

            int elevatedRemoved = 0;
            if (leftover.Count > 0)
            {
                elevatedRemoved = DeleteDirsElevatedBatch(leftover).removed;
            }

            int totalRemoved = removed + elevatedRemoved;
            if (deployed > 0) yield return $"Bundle(s) deployé(s) vers Program Files : {deployed}";
            if (totalRemoved > 0) yield return $"Source(s) hors Program Files supprimée(s) : {totalRemoved}";
        }

        private static void CopyDir(string src, string dst)
        {
            // Copies the tree recursively and overwrites files with the same name; files already
            // present in the target but absent from the source are kept.
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), overwrite: true);
            foreach (var sub in Directory.GetDirectories(src))
                CopyDir(sub, Path.Combine(dst, Path.GetFileName(sub)));
        }

        // ════════════════ UPLOAD ════════════════

        private async Task UploadAsync()
        {
            try
            {
                var hwid = GetHwid();
                _report.hwid = hwid;
                var json = JsonSerializer.Serialize(_report, new JsonSerializerOptions { WriteIndented = false });

                // The report is serialised twice: the full report goes in as a JSON string inside
                // the "json" field, next to flat summary fields.
                var pkg = JsonSerializer.Serialize(new
                {
                    json,
                    appVersion = "diag-app-1.0",
                    acYears = _report.autocad == null ? "" : string.Join(",", _report.autocad.Select(a => a.year)),
                    osVersion = _report.machine?.osVersion ?? "",
                    hwid,
                    computer = _report.machine?.computerName ?? "",
                    user = _report.machine?.userName ?? "",
                    notes = $"{ComputeVerdict()} | bundles={_report.bundles?.Count ?? 0} | fixes={_report.fixesApplied?.Count ?? 0}",
                });

                AppendLog("Upload du rapport vers diag-support.example…");
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var req = new HttpRequestMessage(HttpMethod.Post, EndpointUrl)
                {
                    Content = new StringContent(pkg, Encoding.UTF8, "application/json"),
                };
                var resp = await http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(body);
                    // Only a success response containing shortId sets the code. A success body
                    // that is not JSON throws and is logged through the catch below.
                    if (doc.RootElement.TryGetProperty("shortId", out var sid))
                    {
                        _shortId = sid.GetString() ?? "";
                        AppendLog("Rapport envoyé · code = " + _shortId);
                    }
                    else AppendLog("Réponse serveur sans shortId.");
                }
                else
                {
                    AppendLog($"Upload échoué ({(int)resp.StatusCode}). Le rapport est conservé localement.");
                }
            }
            catch (Exception ex) { AppendLog("Upload impossible : " + ex.Message); }

            // Copie locale du rapport JSON
            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "SelleDex-Diag-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(_report, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                if (!string.IsNullOrEmpty(_shortId)) File.WriteAllText(Path.Combine(dir, "CODE-SUPPORT.txt"), _shortId, Encoding.UTF8);
                // savePath is set only after the file has been written, so it is not included in
                // the uploaded payload or in this report.json.
                _report.savePath = dir;
            }
            catch { }
        }

        private string ComputeVerdict()
        {
            // The checks are ordered by priority and the first match wins. For example, no bundles
            // gives BUNDLE-NOT-INSTALLED even when AutoCAD is missing as well.
            if (_report.bundles == null || _report.bundles.Count == 0) return "BUNDLE-NOT-INSTALLED";
            if (_report.autocad == null || _report.autocad.Count == 0) return "NO-AUTOCAD";

            bool ac2026 = _report.autocad.Any(a => a.year == "2026");
            // True only when 2026 is installed and not a single bundle lies in Program Files.
            bool all2026Quarantined = ac2026 && _report.bundles.All(b => b.location != "ProgramFiles");
            if (all2026Quarantined) return "AC2026-PD-REGRESSION";

            var lockOn = _report.security?.profiles?.Any(p => p.secureLoad == 2 && p.projectAware == 1) == true;
            if (lockOn) return "PROJECTAWARE-LOCK";

            var appliedFixes = _report.fixesApplied?.Count ?? 0;
            if (appliedFixes > 0) return "FIXES-APPLIED";

            return "CLEAN";
        }

        private static string GetHwid()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Returns an empty string when the key or value cannot be read; the upload then
                // sends an empty hwid.
                return k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { return ""; }
        }

        // ════════════════ DONE ACTIONS ════════════════

        private void OnCopyCode(object sender, RoutedEventArgs e)
        {
            // Copy does nothing in offline mode, where no code is present.
            if (!string.IsNullOrEmpty(_shortId))
            {
                Clipboard.SetText(_shortId);
                btnCopy.Content = "Copié !";
            }
        }

        private void OnEmailSupport(object sender, RoutedEventArgs e)
        {
            try
            {
                // The code is uppercased in the subject and body; when there is none, a
                // placeholder is used instead.
                var subject = Uri.EscapeDataString("Diagnostic installation — " + (string.IsNullOrEmpty(_shortId) ? "rapport" : _shortId).ToUpper());
                var body = Uri.EscapeDataString($"Bonjour,\n\nJe vous transmets mon rapport de diagnostic SelleDex.\n\n" +
                                                $"Code de référence : {(string.IsNullOrEmpty(_shortId) ? "(envoi hors-ligne)" : _shortId.ToUpper())}\n" +
                                                $"Machine : {_report.machine?.computerName}\n" +
                                                $"Utilisateur : {_report.machine?.userName}\n\n" +
                                                $"Cordialement");
                var mailto = $"mailto:{SupportEmail}?subject={subject}&body={body}";
                Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
            }
            catch { }
        }

        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
