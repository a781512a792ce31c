/*
 * Backs the sign-in panel and the record table. LoginAsync posts the credentials, marks the
 * session signed in, selects the first module and starts a 15-second timer. From then on, choosing
 * a module, the refresh command or a timer tick calls LoadSelectedAsync. That method fetches the
 * module's path as JSON, pulls out the record array and turns it into a DataView through
 * BuildTable, Cell and Pretty. An update check starts in the constructor, and Logout stops the
 * timer and resets the shown state.
 */
using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FiniteSuite.Core;

namespace CalveVan;

/// <summary>
/// One menu entry: Label becomes the view title and status text, and Path is the API path fetched
/// when the entry loads.
/// </summary>
public sealed record NavModule(string Label, string Path);

public sealed class MainViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly UpdateService _updater;
    private const string Version = "1.0.0";
    private readonly DispatcherTimer _sync;

    public MainViewModel()
    {
        // _app is already set here, because field initializers, including the one for _app further
        // down, run before the constructor body.
        _api = new ApiClient(_app);
        _updater = new UpdateService(_app, Version);

        RefreshCommand = new RelayCommand(async () => await LoadSelectedAsync());
        LogoutCommand = new RelayCommand(Logout);
        AboutCommand = new RelayCommand(ShowAbout);
        // Does nothing until CheckUpdateAsync has recorded a download URL.
        DownloadUpdateCommand = new RelayCommand(() => { if (!string.IsNullOrEmpty(_updateUrl)) OpenPath(_updateUrl); });

        Modules = new List<NavModule>
        {
            new("Leads", "/api/leads"),
            new("Contacts", "/api/contacts"),
            new("Companies", "/api/companies"),
            new("Deals", "/api/deals"),
            new("Tasks", "/api/tasks"),
            new("Activities", "/api/activities"),
        };

        // The timer only starts after a successful sign-in. Its ticks run on the UI thread, so
        // loads can set bound properties directly, and overlapping loads are settled by _loadId.
        _sync = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _sync.Tick += async (_, _) => await LoadSelectedAsync();

        // Not awaited, so the constructor returns without waiting for the check.
        _ = CheckUpdateAsync();
    }

    public List<NavModule> Modules { get; }

    private readonly AppDescriptor _app = SuiteApps.Crm;

    private NavModule? _selected;
    public NavModule? SelectedModule
    {
        get => _selected;
        // Only a changed, non-null module starts a load, so setting null in Logout or reselecting
        // the same module loads nothing.
        set { if (Set(ref _selected, value) && value != null) _ = LoadSelectedAsync(); }
    }

    private DataView? _rows;
    public DataView? Rows { get => _rows; set => Set(ref _rows, value); }

    private string _viewTitle = "";
    public string ViewTitle { get => _viewTitle; set => Set(ref _viewTitle, value); }

    private string _email = "";
    public string Email { get => _email; set => Set(ref _email, value); }

    private bool _busy;
    public bool NotBusy => !_busy;
    private void SetBusy(bool b) { _busy = b; OnPropertyChanged(nameof(NotBusy)); }

    public async Task LoginAsync(string password)
    {
        Error = "";
        // The email is rejected if it is blank or only spaces, and it is trimmed before sending;
        // the password is only rejected when empty and is sent as typed.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(password))
        {
            Error = "Enter your email and password.";
            return;
        }
        SetBusy(true);
        Status = "Signing in...";
        try
        {
            await _api.PostJsonAsync("/api/login", new { email = Email.Trim(), password });
            // This must be set before SelectedModule, because LoadSelectedAsync returns early
            // while not signed in, which would skip the first load.
            IsAuthenticated = true;
            Status = "";
            if (Modules.Count > 0) SelectedModule = Modules[0];
            _sync.Start();
        }
        catch (ApiException ex)
        {
            Error = ex.IsAuth ? "Invalid email or password." : ex.Message;
        }
        catch (Exception ex) { Error = ex.Message; }
        finally { SetBusy(false); if (!IsAuthenticated) Status = ""; }
    }

    private bool _auth;
    public bool IsAuthenticated
    {
        get => _auth;
        set { if (Set(ref _auth, value)) OnPropertyChanged(nameof(IsLoginVisible)); }
    }
    public bool IsLoginVisible => !_auth;

    private string _status = "";
    public string Status { get => _status; set => Set(ref _status, value); }

    private string _error = "";
    public string Error { get => _error; set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_error);

    // Each load takes a new number, and Logout moves it on too, so a response that arrives after a
    // newer load or a sign-out is dropped instead of overwriting the table.
    private int _loadId;

    private async Task LoadSelectedAsync()
    {
        // The id is taken only after this guard, so a skipped call does not make a running load
        // stale.
        if (SelectedModule == null || !IsAuthenticated) return;
        var id = ++_loadId;
        // m is kept so that the title and any error name the module that was requested, even if
        // the selection changes during the await.
        var m = SelectedModule;
        ViewTitle = m.Label;
        Status = "Loading " + m.Label + "...";
        Error = "";
        try
        {
            var data = await _api.GetJsonAsync(m.Path);
            if (id != _loadId) return;
            var rows = ExtractArray(data);
            Rows = BuildTable(rows).DefaultView;
            Status = rows.Count + " record(s)";
        }
        catch (ApiException ex)
        {
            if (id != _loadId) return;
            Error = "Could not load " + m.Label + ": " + ex.Message;
            Rows = null;
            Status = "";
        }
        catch (Exception ex) { if (id != _loadId) return; Error = ex.Message; Rows = null; Status = ""; }
    }

    /// <summary>
    /// The records are found in this order: the root if it is an array, then the first of the
    /// listed keys whose value is an array, then the first array-valued property in document order.
    /// Otherwise the list is empty. For example, {"total":3,"data":[...]} yields the data array,
    /// and {"meta":{},"list":[...]} yields list through the last step.
    /// </summary>
    private static List<JsonElement> ExtractArray(JsonElement obj)
    {
        var list = new List<JsonElement>();
        if (obj.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in obj.EnumerateArray()) list.Add(e);
            return list;
        }
        foreach (var k in new[] { "items", "records", "data", "results", "rows" })
        {
            if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in v.EnumerateArray()) list.Add(e);
                return list;
            }
        }
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in obj.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in p.Value.EnumerateArray()) list.Add(e);
                    return list;
                }
        }
        return list;
    }

    /// <summary>
    /// Columns are the property names of the first 8 object rows, in first-seen order, capped at 9.
    /// Extra properties of later rows are dropped, a missing property becomes an empty cell, and a
    /// non-object row gives an all-empty row. For example, {id, first_name} then {id, email} gives
    /// Id, First name, Email.
    /// </summary>
    private static DataTable BuildTable(List<JsonElement> rows)
    {
        var dt = new DataTable();
        var cols = new List<string>();
        foreach (var r in rows.Take(8))
            if (r.ValueKind == JsonValueKind.Object)
                foreach (var p in r.EnumerateObject())
                    if (!cols.Contains(p.Name)) cols.Add(p.Name);

        if (cols.Count > 9) cols = cols.Take(9).ToList();

        foreach (var c in cols) dt.Columns.Add(Pretty(c));

        foreach (var r in rows)
        {
            var row = dt.NewRow();
            for (int i = 0; i < cols.Count; i++)
            {
                // Cells are set by position, because the column headers hold the prettified names,
                // not the JSON keys.
                row[i] = r.ValueKind == JsonValueKind.Object &&
                         r.TryGetProperty(cols[i], out var v) ? Cell(v) : "";
            }
            dt.Rows.Add(row);
        }
        return dt;
    }

    private static string Cell(JsonElement v)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.String: return v.GetString() ?? "";
            // The raw JSON number text is kept, so 1.50 shows as 1.50.
            case JsonValueKind.Number: return v.ToString();
            case JsonValueKind.True: return "Yes";
            case JsonValueKind.False: return "No";
            case JsonValueKind.Array: return v.GetArrayLength() + " item(s)";
            case JsonValueKind.Object:
                // A nested object is shown by its "name" property when that is a string.
                return v.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "{...}";
            default: return "";
        }
    }

    /// <summary>
    /// Underscores become spaces and only the first character is upper-cased, so "first_name"
    /// becomes "First name"; an empty key stays empty.
    /// </summary>
    private static string Pretty(string k)
    {
        var s = k.Replace('_', ' ');
        if (s.Length == 0) return s;
        return char.ToUpper(s[0]) + s.Substring(1);
    }

    private async Task CheckUpdateAsync()
    {
        var info = await _updater.CheckAsync();
        if (info != null && info.Available)
        {
            // The URL is stored before HasUpdate is set, so the download command has a target once
            // the banner shows.
            _updateUrl = info.Url;
            UpdateText = "A new version (v" + info.Version + ") is available.";
            HasUpdate = true;
        }
    }

    private void ShowAbout()
    {
        MessageBox.Show(
            $"CalveVan\nVersion {Version}\n\nNative Windows client for {_app.BaseUrl}.\n© 2026 Brightwater Studio.",
            "About CalveVan", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Logout()
    {
        _api.ClearSession();
        _sync.Stop();
        // Moving the id on makes any load still in flight drop its result.
        _loadId++;
        // No module stays selected, so the next sign-in selects and loads the first one again.
        SelectedModule = null;
        Rows = null;
        ViewTitle = "";
        // A load dropped above would leave its "Loading" text on the sign-in panel.
        Status = "";
        Email = "";
        IsAuthenticated = false;
    }

    private bool _hasUpdate;
    private string _updateText = "";
    private string _updateUrl = "";

    public bool HasUpdate { get => _hasUpdate; set => Set(ref _hasUpdate, value); }
    public string UpdateText { get => _updateText; set => Set(ref _updateText, value); }

    public ICommand RefreshCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand AboutCommand { get; }
    public ICommand DownloadUpdateCommand { get; }

    /// <summary>
    /// UseShellExecute lets the shell open the URL with its default handler; any failure is caught,
    /// so the command then does nothing.
    /// </summary>
    private static void OpenPath(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch { }
    }
}
