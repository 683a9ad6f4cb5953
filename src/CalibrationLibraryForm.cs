/*
 * Loads community calibration summaries from the client once per search, then filters them by
 * resolution, sorts them by the clicked column and pages them 15 at a time in memory from
 * _libraryItems. Selecting a row fetches its full document, scales its regions to the current
 * client size and lists them checked. Copy stores SelectedDocument and SelectedRegionIds and
 * closes with OK, so the caller reads both after the dialog returns. Sharing and rating go through
 * the access coordinator, which exists only when both a session and a controller were passed.
 * Every network call starts with BeginOperation, which cancels the previous call, so only the
 * newest call clears the busy state.
 */
using System.ComponentModel;
using System.Reflection;

namespace GameAuto;

internal sealed class CalibrationLibraryForm : Form
{
    /// <summary>
    /// Rows per browse page. The page count is the ceiling of the filtered count divided by this
    /// value, and it is never less than 1.
    /// </summary>
    private const int BrowsePageSize = 15;

    /// <summary>
    /// Client size of the target window. It is the scaling target for downloaded regions, the value
    /// the resolution filter matches, and the source size written into uploads.
    /// </summary>
    private readonly Size _currentClientSize;
    private readonly string _processName;
    /// <summary>
    /// Locally calibrated regions. Only those whose Id also appears in the shared catalog are
    /// offered for sharing.
    /// </summary>
    private readonly IReadOnlyList<SharedCalibrationRegion> _localRegions;
    private readonly ActivationSession _activationSession;
    private readonly ICalibrationLibraryClient _client;
    /// <summary>
    /// Null unless both an activation session and an activation controller were passed; while it is
    /// null, share and rate stop with an access message.
    /// </summary>
    private readonly CalibrationSharingAccessCoordinator? _sharingAccessCoordinator;
    /// <summary>
    /// Checked before each upload and told about each accepted one; the constructor always supplies
    /// one, so it is never null.
    /// </summary>
    private readonly CalibrationShareFloodGuard _shareFloodGuard;
    /// <summary>
    /// Ids rated in this dialog, or reported by the server as already rated; the rating buttons
    /// stay disabled for them.
    /// </summary>
    private readonly HashSet<string> _ratedCalibrationIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Belongs to the single active network operation. Finally blocks compare it by reference to
    /// learn whether a newer operation has replaced theirs.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// Set only after a fetched document's regions are fully listed; Copy needs it, and it is
    /// cleared whenever the page view is rebuilt or a load fails.
    /// </summary>
    private CalibrationLibraryDocument? _loadedDocument;
    /// <summary>
    /// Summary of the selected row, used as the rating target; it is set before the document fetch
    /// finishes.
    /// </summary>
    private CalibrationLibrarySummary? _loadedSummary;
    /// <summary>
    /// Unfiltered, unsorted result of the last browse; every filter, sort and page change derives
    /// the view from it again.
    /// </summary>
    private IReadOnlyList<CalibrationLibrarySummary> _libraryItems = Array.Empty<CalibrationLibrarySummary>();
    /// <summary>
    /// -1 keeps server order; any other value is a list view column index, toggled by ColumnClick.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortAscending = true;
    private int _currentPageIndex;
    private bool _isBusy;

    private IContainer components;
    private TableLayoutPanel rootLayoutPanel;
    private Panel headerPanel;
    private Label titleLabel;
    private Label subtitleLabel;
    private FuturisticTabControl libraryTabs;
    private TabPage browseTab;
    private TabPage shareTab;
    private TableLayoutPanel browseLayoutPanel;
    private TableLayoutPanel browseToolbarPanel;
    private TextBox searchTextBox;
    private FuturisticToggle sameResolutionCheckBox;
    private SplitContainer browseSplitContainer;
    private TableLayoutPanel availableLayoutPanel;
    private ListView calibrationListView;
    private ColumnHeader resolutionColumn;
    private ColumnHeader nameColumn;
    private ColumnHeader descriptionColumn;
    private ColumnHeader uploadedColumn;
    private ColumnHeader regionsColumn;
    private TableLayoutPanel paginationLayoutPanel;
    private FuturisticButton previousPageButton;
    private Label pageLabel;
    private FuturisticButton nextPageButton;
    private TableLayoutPanel copyRegionsLayout;
    private Label copyHintLabel;
    private CheckedListBox copyRegionsList;
    private TableLayoutPanel ratingLayoutPanel;
    private Label ratingLabel;
    private FuturisticButton rateUpButton;
    private FuturisticButton rateDownButton;
    private TableLayoutPanel shareLayoutPanel;
    private Label shareNameLabel;
    private TextBox shareNameTextBox;
    private Label shareDescriptionLabel;
    private TextBox shareDescriptionTextBox;
    private Label shareRegionsLabel;
    private CheckedListBox shareRegionsList;
    private Label shareHintLabel;
    private TableLayoutPanel footerLayoutPanel;
    private Label statusLabel;
    private ToolTip fieldToolTip;
    private FuturisticButton refreshButton;
    private FuturisticGroupBox availableGroup;
    private FuturisticGroupBox copyRegionsGroup;
    private FuturisticButton copyButton;
    private FuturisticButton shareButton;
    private FuturisticButton closeButton;
    private PictureBox pictureBox1;

    /// <summary>
    /// Ids of the regions checked when Copy was pressed; it stays empty unless the dialog closed
    /// with OK.
    /// </summary>
    internal IReadOnlyCollection<string> SelectedRegionIds { get; private set; } = Array.Empty<string>();

    internal CalibrationLibraryForm(
        Size currentClientSize,
        IReadOnlyList<SharedCalibrationRegion> localRegions,
        ActivationSession activationSession,
        ICalibrationLibraryClient client,
        CalibrationShareFloodGuard? shareFloodGuard = null,
        string? processName = null,
        ActivationController? activationController = null,
        ICalibrationSharingReconnectPrompt? reconnectPrompt = null)
    {
        _currentClientSize = currentClientSize;
        _processName = CalibrationLibraryContract.NormalizeProcessName(processName);
        _localRegions = localRegions;
        _activationSession = activationSession;
        _client = client;
        _shareFloodGuard = shareFloodGuard ?? new CalibrationShareFloodGuard(null, null, null);

        // Controls must exist before the reconnect prompt receives this form and before the share
        // list and event handlers touch them.
        InitializeComponent();
        if (activationSession is not null && activationController is not null)
        {
            _sharingAccessCoordinator = new CalibrationSharingAccessCoordinator(
                activationSession,
                activationController,
                client,
                reconnectPrompt ?? new WinFormsCalibrationSharingReconnectPrompt(this));
        }
        PopulateShareRegions();

        // The first browse runs on Shown, so the window is already visible while loading.
        Shown += async (_, _) => await RefreshLibraryAsync();
        // Closing cancels the running call; each handler swallows the resulting
        // OperationCanceledException through its filtered catch.
        FormClosing += (_, _) => _operationCancellation?.Cancel();
        refreshButton.Click += async (_, _) => await RefreshLibraryAsync();
        searchTextBox.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from being passed on to the text box after it starts a
                // search.
                eventArgs.SuppressKeyPress = true;
                await RefreshLibraryAsync();
            }
        };
        // Also fires when the selection becomes empty; LoadSelectedCalibrationAsync handles that
        // case by clearing the rating target.
        calibrationListView.SelectedIndexChanged += async (_, _) => await LoadSelectedCalibrationAsync();
        calibrationListView.ColumnClick += CalibrationListView_ColumnClick;
        sameResolutionCheckBox.CheckedChanged += (_, _) =>
        {
            // A filter change always returns to the first page.
            _currentPageIndex = 0;
            ApplyLibraryView();
        };
        previousPageButton.Click += PreviousPageButton_Click;
        nextPageButton.Click += NextPageButton_Click;
        // ItemCheck fires before the checked state changes, so the update is deferred until
        // CheckedItems reflects the click.
        copyRegionsList.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateCopyButtonEnabled));
        copyButton.Click += CopyButton_Click;
        rateUpButton.Click += async (_, _) => await RateSelectedCalibrationAsync(CalibrationRatingValue.Up);
        rateDownButton.Click += async (_, _) => await RateSelectedCalibrationAsync(CalibrationRatingValue.Down);
        shareButton.Click += async (_, _) => await ShareAsync();
        // Escape triggers closeButton, whose DialogResult is Cancel.
        CancelButton = closeButton;
    }

    internal CalibrationLibraryDocument? SelectedDocument { get; private set; }

    protected override void Dispose(bool disposing)
    {
        // The form takes ownership of the client and disposes it if it is IDisposable, after
        // cancelling any call in flight.
        if (disposing)
        {
            _operationCancellation?.Cancel();
            _operationCancellation?.Dispose();
            (_client as IDisposable)?.Dispose();
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void PopulateShareRegions()
    {
        // Local region Ids must be unique, because ToDictionary throws on a repeated key.
        var localRegionsById = _localRegions.ToDictionary(region => region.Id, StringComparer.Ordinal);
        // Walks the catalog instead of the local list, so share entries follow catalog order and
        // regions missing from the catalog are never offered.
        foreach (var definition in SharedCalibrationRegionCatalog.All)
        {
            if (localRegionsById.TryGetValue(definition.Id, out var region))
            {
                var itemIndex = shareRegionsList.Items.Add(new RegionChoice(definition, region));
                shareRegionsList.SetItemChecked(itemIndex, true);
            }
        }
    }

    private async Task RefreshLibraryAsync()
    {
        var operation = BeginOperation();
        var cancellationToken = operation.Token;
        SetBusy(true, "Loading community calibrations…");

        try
        {
            // On success the whole list is replaced and the view restarts at the first page.
            _libraryItems = await _client.BrowseAsync(searchTextBox.Text, cancellationToken);
            _currentPageIndex = 0;
            ApplyLibraryView();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The form is closing or a newer search superseded this request.
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or CalibrationLibraryContractException
            or InvalidOperationException)
        {
            // On failure the previous _libraryItems and the rows already on screen stay as they
            // were.
            statusLabel.Text = exception.Message;
        }
        finally
        {
            // Only the operation that still owns _operationCancellation clears the busy state, and
            // it keeps the message its try or catch set. A superseded call leaves the newer call's
            // busy message in place.
            if (ReferenceEquals(_operationCancellation, operation))
            {
                SetBusy(false, statusLabel.Text);
            }
        }
    }

    private async Task LoadSelectedCalibrationAsync()
    {
        // With no single selected summary, only the rating target is cleared; the copy list and
        // _loadedDocument are left as they were.
        if (calibrationListView.SelectedItems.Count != 1 ||
            calibrationListView.SelectedItems[0].Tag is not CalibrationLibrarySummary summary)
        {
            _loadedSummary = null;
            UpdateRatingControls();
            return;
        }

        // Set before the fetch so the rating label shows this row's counts at once; SetBusy
        // disables the buttons until the fetch ends.
        _loadedSummary = summary;
        UpdateRatingControls();

        var operation = BeginOperation();
        var cancellationToken = operation.Token;
        SetBusy(true, $"Loading {summary.Name}…");

        try
        {
            var document = await _client.GetAsync(summary.Id, cancellationToken);
            // Validates the schema version and regions and scales them from the document's source
            // size to the current client size; failures of the filtered exception types reach the
            // catch below.
            var scaledRegions = CalibrationLibraryContract.ValidateAndScale(
                document.SchemaVersion,
                new Size(document.SourceClientWidth, document.SourceClientHeight),
                _currentClientSize,
                document.Regions);

            copyRegionsList.Items.Clear();
            foreach (var region in scaledRegions)
            {
                SharedCalibrationRegionCatalog.TryGet(region.Id, out var definition);
                var itemIndex = copyRegionsList.Items.Add(new RegionChoice(definition, region));
                copyRegionsList.SetItemChecked(itemIndex, true);
            }

            // Assigned only after the copy list is filled, so Copy cannot be enabled for a list
            // that was only partly built.
            _loadedDocument = document;
            UpdateCopyButtonEnabled();
            UpdateRatingControls();
            statusLabel.Text = $"Review the {scaledRegions.Count} available regions before copying.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The form is closing or selection changed while loading.
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or CalibrationLibraryContractException
            or InvalidOperationException)
        {
            // Any load failure resets the whole selection state, so Copy and rating both become
            // unavailable.
            _loadedDocument = null;
            _loadedSummary = null;
            copyRegionsList.Items.Clear();
            UpdateCopyButtonEnabled();
            UpdateRatingControls();
            statusLabel.Text = exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operation))
            {
                SetBusy(false, statusLabel.Text);
            }
        }
    }

    private void CopyButton_Click(object? sender, EventArgs e)
    {
        if (_loadedDocument is null)
        {
            return;
        }

        // Collects the Ids of the scaled regions that are still checked.
        var checkedRegionIds = copyRegionsList.CheckedItems
            .OfType<RegionChoice>()
            .Select(choice => choice.Region.Id)
            .ToArray();
        if (checkedRegionIds.Length == 0)
        {
            statusLabel.Text = "Select at least one region to copy.";
            return;
        }

        // The caller receives the document exactly as fetched; the scaled regions exist only in
        // the copy list, and only their Ids are passed back.
        SelectedDocument = _loadedDocument;
        SelectedRegionIds = checkedRegionIds;
        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task ShareAsync()
    {
        var selectedRegions = shareRegionsList.CheckedItems
            .OfType<RegionChoice>()
            .Select(choice => choice.Region)
            .ToArray();
        // Records the current client size as the source size, so the download side can scale the
        // regions to other sizes.
        var submission = new CalibrationLibrarySubmission
        {
            Name = shareNameTextBox.Text.Trim(),
            Description = shareDescriptionTextBox.Text.Trim(),
            SourceClientWidth = _currentClientSize.Width,
            SourceClientHeight = _currentClientSize.Height,
            CreatedWithVersion = GetApplicationVersion(),
            ProcessName = _processName,
            Regions = selectedRegions,
        };

        try
        {
            // Local checks run before any busy state starts. A contract exception only shows its
            // message and uploads nothing.
            CalibrationLibraryContract.ValidateSubmission(submission);
            _shareFloodGuard.ValidateCanSubmit(submission);
        }
        catch (CalibrationLibraryContractException exception)
        {
            statusLabel.Text = exception.Message;
            return;
        }

        if (_sharingAccessCoordinator is null)
        {
            // Prefers the session's own access message and falls back to a fixed reconnect hint
            // when the session is null or has no message.
            statusLabel.Text = _activationSession?.CalibrationSharingAccessMessage ??
                "Calibration sharing needs a current website activation code. Enter the code shown on the website to reconnect.";
            return;
        }

        var operation = BeginOperation();
        var cancellationToken = operation.Token;
        SetBusy(true, "Uploading selected regions…");

        try
        {
            var result = await _sharingAccessCoordinator.ShareAsync(submission, cancellationToken);
            // Reported to the flood guard only after the coordinator returns a result.
            _shareFloodGuard.RecordSuccessfulSubmission(submission);
            // Only the name and description are cleared; the region checks are kept for another
            // upload.
            shareNameTextBox.Clear();
            shareDescriptionTextBox.Clear();
            // The status is compared without regard to case; every status other than "approved" is
            // reported as awaiting moderation.
            statusLabel.Text = string.Equals(result.Status, "approved", StringComparison.OrdinalIgnoreCase)
                ? "Calibration shared successfully."
                : "Calibration uploaded and is awaiting moderation.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The form is closing while upload was in progress.
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or CalibrationLibraryContractException
            or InvalidOperationException)
        {
            statusLabel.Text = exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operation))
            {
                SetBusy(false, statusLabel.Text);
            }
        }
    }

    private async Task RateSelectedCalibrationAsync(CalibrationRatingValue rating)
    {
        // Does nothing when no row is selected, the client has no rating interface, or this Id was
        // already rated.
        if (_loadedSummary is null ||
            _client is not ICalibrationRatingClient ||
            _ratedCalibrationIds.Contains(_loadedSummary.Id))
        {
            return;
        }

        if (_sharingAccessCoordinator is null)
        {
            statusLabel.Text = _activationSession?.CalibrationSharingAccessMessage ??
                "Calibration sharing needs a current website activation code. Enter the code shown on the website to reconnect.";
            return;
        }

        // Captured because a selection change during the await replaces _loadedSummary; the
        // results below must apply to the row that was rated.
        var selectedSummary = _loadedSummary;
        var operation = BeginOperation();
        var cancellationToken = operation.Token;
        SetBusy(true, "Submitting your rating…");

        try
        {
            var result = await _sharingAccessCoordinator.RateAsync(selectedSummary.Id, rating, cancellationToken);
            _ratedCalibrationIds.Add(selectedSummary.Id);
            // Copies the record with the server's totals, clamped at 0, and writes it back into
            // _libraryItems so paging does not restore the old counts.
            _loadedSummary = selectedSummary with
            {
                UpVotes = Math.Max(0, result.UpVotes),
                DownVotes = Math.Max(0, result.DownVotes),
            };
            ReplaceSummary(_loadedSummary);
            statusLabel.Text = "Thanks. Your rating was recorded.";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The form is closing while the rating request was in progress.
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or CalibrationLibraryContractException
            or InvalidOperationException)
        {
            // Relies on the server message text; a match marks the Id as rated so its buttons stay
            // disabled.
            if (exception.Message.Contains("already rated", StringComparison.OrdinalIgnoreCase))
            {
                _ratedCalibrationIds.Add(selectedSummary.Id);
            }

            statusLabel.Text = exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_operationCancellation, operation))
            {
                SetBusy(false, statusLabel.Text);
                UpdateRatingControls();
            }
        }
    }

    /// <summary>
    /// Keeps order and replaces the summary whose Id matches. Visible rows keep their old Tag until
    /// the view is rebuilt.
    /// </summary>
    private void ReplaceSummary(CalibrationLibrarySummary summary)
    {
        _libraryItems = _libraryItems
            .Select(item => string.Equals(item.Id, summary.Id, StringComparison.Ordinal) ? summary : item)
            .ToArray();
    }

    private void UpdateRatingControls()
    {
        // Example label for a rated row: "Rating: 5 thumbs up / 1 thumbs down • rated".
        var canRate = !_isBusy && _loadedSummary is not null && _client is ICalibrationRatingClient &&
            !_ratedCalibrationIds.Contains(_loadedSummary.Id);
        rateUpButton.Enabled = canRate;
        rateDownButton.Enabled = canRate;
        ratingLabel.Text = _loadedSummary is null
            ? "Select a calibration to rate it."
            : $"Rating: {_loadedSummary.UpVotes} thumbs up / {_loadedSummary.DownVotes} thumbs down" +
              (_ratedCalibrationIds.Contains(_loadedSummary.Id) ? " • rated" : string.Empty);
    }

    /// <summary>
    /// Cancels and disposes the previous source before creating the new one. The superseded await
    /// ends in its cancel catch, and its finally block sees it no longer owns the field.
    /// </summary>
    private CancellationTokenSource BeginOperation()
    {
        _operationCancellation?.Cancel();
        _operationCancellation?.Dispose();
        _operationCancellation = new CancellationTokenSource();
        return _operationCancellation;
    }

    private void SetBusy(bool busy, string message)
    {
        _isBusy = busy;
        refreshButton.Enabled = !busy;
        calibrationListView.Enabled = !busy;
        sameResolutionCheckBox.Enabled = !busy;
        shareButton.Enabled = !busy;
        // Copy also needs a checked region here; CopyButton_Click still returns early when no
        // document is loaded.
        copyButton.Enabled = !busy && HasCheckedCopyRegion();
        // Uses the overload without arguments, which recounts pages from _libraryItems because the
        // caller has no filtered count.
        UpdatePaginationControls();
        UpdateRatingControls();
        UseWaitCursor = busy;
        statusLabel.Text = message;
    }

    private void CalibrationListView_ColumnClick(object? sender, ColumnClickEventArgs eventArgs)
    {
        // Clicking the same column again flips the direction, and a new column starts ascending.
        // For example, clicking Name, Name, then Regions gives Name ascending, Name descending,
        // then Regions ascending, each time from the first page.
        if (_sortColumn == eventArgs.Column)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = eventArgs.Column;
            _sortAscending = true;
        }

        _currentPageIndex = 0;
        ApplyLibraryView();
    }

    private void PreviousPageButton_Click(object? sender, EventArgs eventArgs)
    {
        if (_currentPageIndex <= 0)
        {
            return;
        }

        _currentPageIndex--;
        ApplyLibraryView();
    }

    private void NextPageButton_Click(object? sender, EventArgs eventArgs)
    {
        // Uses the button's Enabled state, set by UpdatePaginationControls, as the check for
        // whether a later page exists.
        if (!nextPageButton.Enabled)
        {
            return;
        }

        _currentPageIndex++;
        ApplyLibraryView();
    }

    /// <summary>
    /// Filters, sorts, counts pages, clamps the page index and slices one page, then rebuilds the
    /// rows and clears any loaded selection.
    /// </summary>
    private void ApplyLibraryView()
    {
        IEnumerable<CalibrationLibrarySummary> items = _libraryItems;
        if (sameResolutionCheckBox.Checked)
        {
            items = items.Where(item =>
                item.SourceClientWidth == _currentClientSize.Width &&
                item.SourceClientHeight == _currentClientSize.Height);
        }

        items = ApplySort(items);
        var filteredItems = items.ToArray();
        // Ceiling division: 31 items give (31 + 14) / 15 = 3 pages, and 0 items still give 1 page.
        var pageCount = Math.Max(1, (filteredItems.Length + BrowsePageSize - 1) / BrowsePageSize);
        // Keeps the index valid when a filter or new search shrinks the result.
        _currentPageIndex = Math.Clamp(_currentPageIndex, 0, pageCount - 1);
        // For page index 1 of 31 items, the slice skips 15 and takes 15, giving items 16 to 30.
        var pageItems = filteredItems.Skip(_currentPageIndex * BrowsePageSize).Take(BrowsePageSize).ToArray();

        // Suspends redraw while rows are replaced; EndUpdate sits in finally so drawing always
        // resumes.
        calibrationListView.BeginUpdate();
        try
        {
            calibrationListView.Items.Clear();
            foreach (var item in pageItems)
            {
                // The summary is stored in Tag, where selection handling reads it back.
                var row = new ListViewItem($"{item.SourceClientWidth}×{item.SourceClientHeight}")
                {
                    Tag = item,
                };
                row.SubItems.Add(item.Name);
                row.SubItems.Add(item.Description);
                row.SubItems.Add(item.CreatedAt.LocalDateTime.ToString("MMM d, yyyy"));
                row.SubItems.Add(item.RegionCount.ToString());
                calibrationListView.Items.Add(row);
            }
        }
        finally
        {
            calibrationListView.EndUpdate();
        }

        // Rebuilding drops the selection, so after any page, sort or filter change the user must
        // select a row again.
        copyRegionsList.Items.Clear();
        _loadedDocument = null;
        _loadedSummary = null;
        UpdateCopyButtonEnabled();
        UpdateRatingControls();
        UpdatePaginationControls(filteredItems.Length, pageCount);

        // Tells an empty search result apart from a list the resolution filter has emptied.
        if (_libraryItems.Count == 0)
        {
            statusLabel.Text = "No approved community calibrations matched this search.";
        }
        else if (filteredItems.Length == 0)
        {
            statusLabel.Text = $"No uploads match the target resolution {_currentClientSize.Width}×{_currentClientSize.Height}.";
        }
        else
        {
            // Numbering is one-based: page index 1 with 15 rows out of 31 shows "Showing 16–30 of
            // 31".
            var firstItemNumber = _currentPageIndex * BrowsePageSize + 1;
            var lastItemNumber = firstItemNumber + pageItems.Length - 1;
            statusLabel.Text = $"Showing {firstItemNumber}–{lastItemNumber} of {filteredItems.Length} approved community calibration{(filteredItems.Length == 1 ? string.Empty : "s")}.";
        }
    }

    /// <summary>
    /// Case numbers follow the list view column order: resolution, name, description, upload date,
    /// region count. Resolution sorts by width, then by height. Unknown columns keep the input
    /// order.
    /// </summary>
    private IEnumerable<CalibrationLibrarySummary> ApplySort(IEnumerable<CalibrationLibrarySummary> items)
    {
        if (_sortColumn < 0)
        {
            return items;
        }

        return _sortColumn switch
        {
            0 when _sortAscending => items
                .OrderBy(item => item.SourceClientWidth)
                .ThenBy(item => item.SourceClientHeight),
            0 => items
                .OrderByDescending(item => item.SourceClientWidth)
                .ThenByDescending(item => item.SourceClientHeight),
            1 when _sortAscending => items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
            1 => items.OrderByDescending(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
            2 when _sortAscending => items.OrderBy(item => item.Description, StringComparer.CurrentCultureIgnoreCase),
            2 => items.OrderByDescending(item => item.Description, StringComparer.CurrentCultureIgnoreCase),
            3 when _sortAscending => items.OrderBy(item => item.CreatedAt),
            3 => items.OrderByDescending(item => item.CreatedAt),
            4 when _sortAscending => items.OrderBy(item => item.RegionCount),
            4 => items.OrderByDescending(item => item.RegionCount),
            _ => items,
        };
    }

    private void UpdatePaginationControls()
    {
        // Repeats ApplyLibraryView's resolution filter to count matching items without sorting or
        // slicing.
        var filteredCount = sameResolutionCheckBox.Checked
            ? _libraryItems.Count(item =>
                item.SourceClientWidth == _currentClientSize.Width &&
                item.SourceClientHeight == _currentClientSize.Height)
            : _libraryItems.Count;
        var pageCount = Math.Max(1, (filteredCount + BrowsePageSize - 1) / BrowsePageSize);
        UpdatePaginationControls(filteredCount, pageCount);
    }

    private void UpdatePaginationControls(int filteredCount, int pageCount)
    {
        pageLabel.Text = $"Page {_currentPageIndex + 1} of {pageCount}";
        previousPageButton.Enabled = !_isBusy && _currentPageIndex > 0;
        // Next needs at least one item and a page after the current one; both buttons stay
        // disabled while busy.
        nextPageButton.Enabled = !_isBusy && filteredCount > 0 && _currentPageIndex < pageCount - 1;
    }

    private void UpdateCopyButtonEnabled()
    {
        // Does not check the busy state; SetBusy handles that when an operation starts.
        copyButton.Enabled = _loadedDocument is not null && HasCheckedCopyRegion();
    }

    private bool HasCheckedCopyRegion() => copyRegionsList.CheckedItems.Count > 0;

    private static string GetApplicationVersion()
    {
        // Falls back to 1.0.0 when the assembly has no version, and formats as major.minor.build,
        // for example 2.4.1.
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        return version.ToString(3);
    }

    /// <summary>
    /// Creates every control, sets colors, docking and table rows while layout is suspended, then
    /// resumes layout once everything is added.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        var resources = new ComponentResourceManager(typeof(CalibrationLibraryForm));
        rootLayoutPanel = new TableLayoutPanel();
        headerPanel = new Panel();
        titleLabel = new Label();
        subtitleLabel = new Label();
        libraryTabs = new FuturisticTabControl();
        browseTab = new TabPage();
        browseLayoutPanel = new TableLayoutPanel();
        browseToolbarPanel = new TableLayoutPanel();
        searchTextBox = new TextBox();
        sameResolutionCheckBox = new FuturisticToggle();
        refreshButton = new FuturisticButton();
        browseSplitContainer = new SplitContainer();
        availableGroup = new FuturisticGroupBox();
        availableLayoutPanel = new TableLayoutPanel();
        calibrationListView = new ListView();
        resolutionColumn = new ColumnHeader();
        nameColumn = new ColumnHeader();
        descriptionColumn = new ColumnHeader();
        uploadedColumn = new ColumnHeader();
        regionsColumn = new ColumnHeader();
        paginationLayoutPanel = new TableLayoutPanel();
        previousPageButton = new FuturisticButton();
        pageLabel = new Label();
        nextPageButton = new FuturisticButton();
        copyRegionsGroup = new FuturisticGroupBox();
        copyRegionsLayout = new TableLayoutPanel();
        copyHintLabel = new Label();
        copyRegionsList = new CheckedListBox();
        ratingLayoutPanel = new TableLayoutPanel();
        ratingLabel = new Label();
        rateUpButton = new FuturisticButton();
        rateDownButton = new FuturisticButton();
        copyButton = new FuturisticButton();
        shareTab = new TabPage();
        shareLayoutPanel = new TableLayoutPanel();
        shareNameLabel = new Label();
        shareNameTextBox = new TextBox();
        shareDescriptionLabel = new Label();
        shareDescriptionTextBox = new TextBox();
        shareRegionsLabel = new Label();
        shareRegionsList = new CheckedListBox();
        shareHintLabel = new Label();
        shareButton = new FuturisticButton();
        footerLayoutPanel = new TableLayoutPanel();
        statusLabel = new Label();
        closeButton = new FuturisticButton();
        fieldToolTip = new ToolTip(components);
        pictureBox1 = new PictureBox();
        rootLayoutPanel.SuspendLayout();
        headerPanel.SuspendLayout();
        libraryTabs.SuspendLayout();
        browseTab.SuspendLayout();
        browseLayoutPanel.SuspendLayout();
        browseToolbarPanel.SuspendLayout();
        ((ISupportInitialize)browseSplitContainer).BeginInit();
        browseSplitContainer.Panel1.SuspendLayout();
        browseSplitContainer.Panel2.SuspendLayout();
        browseSplitContainer.SuspendLayout();
        availableGroup.SuspendLayout();
        availableLayoutPanel.SuspendLayout();
        paginationLayoutPanel.SuspendLayout();
        copyRegionsGroup.SuspendLayout();
        copyRegionsLayout.SuspendLayout();
        ratingLayoutPanel.SuspendLayout();
        shareTab.SuspendLayout();
        shareLayoutPanel.SuspendLayout();
        footerLayoutPanel.SuspendLayout();
        ((ISupportInitialize)pictureBox1).BeginInit();
        SuspendLayout();
        // 
        // rootLayoutPanel
        // 
        rootLayoutPanel.BackColor = Color.FromArgb(7, 16, 24);
        rootLayoutPanel.ColumnCount = 1;
        rootLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayoutPanel.Controls.Add(headerPanel, 0, 0);
        rootLayoutPanel.Controls.Add(libraryTabs, 0, 1);
        rootLayoutPanel.Controls.Add(footerLayoutPanel, 0, 2);
        rootLayoutPanel.Dock = DockStyle.Fill;
        rootLayoutPanel.Location = new Point(0, 0);
        rootLayoutPanel.Name = "rootLayoutPanel";
        rootLayoutPanel.Padding = new Padding(18, 14, 18, 14);
        rootLayoutPanel.RowCount = 3;
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        rootLayoutPanel.Size = new Size(1100, 720);
        rootLayoutPanel.TabIndex = 0;
        // 
        // headerPanel
        // 
        headerPanel.Controls.Add(pictureBox1);
        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(subtitleLabel);
        headerPanel.Dock = DockStyle.Fill;
        headerPanel.Location = new Point(18, 14);
        headerPanel.Margin = new Padding(0);
        headerPanel.Name = "headerPanel";
        headerPanel.Size = new Size(1064, 72);
        headerPanel.TabIndex = 0;
        // 
        // titleLabel
        // 
        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Bahnschrift SemiCondensed", 20F, FontStyle.Bold);
        titleLabel.ForeColor = Color.FromArgb(233, 244, 247);
        titleLabel.Location = new Point(68, 3);
        titleLabel.Name = "titleLabel";
        titleLabel.Size = new Size(247, 33);
        titleLabel.TabIndex = 1;
        titleLabel.Text = "CALIBRATION LIBRARY";
        // 
        // subtitleLabel
        // 
        subtitleLabel.AutoSize = true;
        subtitleLabel.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
        subtitleLabel.ForeColor = Color.FromArgb(66, 227, 154);
        subtitleLabel.Location = new Point(70, 42);
        subtitleLabel.Name = "subtitleLabel";
        subtitleLabel.Size = new Size(295, 15);
        subtitleLabel.TabIndex = 2;
        subtitleLabel.Text = "COMMUNITY REGIONS  •  REVIEW BEFORE APPLYING";
        // 
        // libraryTabs
        // 
        libraryTabs.Appearance = TabAppearance.FlatButtons;
        libraryTabs.Controls.Add(browseTab);
        libraryTabs.Controls.Add(shareTab);
        libraryTabs.Dock = DockStyle.Fill;
        libraryTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        libraryTabs.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        libraryTabs.ItemSize = new Size(160, 36);
        libraryTabs.Location = new Point(18, 86);
        libraryTabs.Margin = new Padding(0);
        libraryTabs.Name = "libraryTabs";
        libraryTabs.Padding = new Point(14, 5);
        libraryTabs.SelectedIndex = 0;
        libraryTabs.Size = new Size(1064, 562);
        libraryTabs.SizeMode = TabSizeMode.Fixed;
        libraryTabs.TabIndex = 1;
        // 
        // browseTab
        // 
        browseTab.BackColor = Color.FromArgb(7, 16, 24);
        browseTab.Controls.Add(browseLayoutPanel);
        browseTab.ForeColor = Color.FromArgb(233, 244, 247);
        browseTab.Location = new Point(4, 40);
        browseTab.Name = "browseTab";
        browseTab.Padding = new Padding(8);
        browseTab.Size = new Size(1056, 518);
        browseTab.TabIndex = 0;
        browseTab.Text = "Browse & Copy";
        // 
        // browseLayoutPanel
        // 
        browseLayoutPanel.ColumnCount = 1;
        browseLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        browseLayoutPanel.Controls.Add(browseToolbarPanel, 0, 0);
        browseLayoutPanel.Controls.Add(browseSplitContainer, 0, 1);
        browseLayoutPanel.Dock = DockStyle.Fill;
        browseLayoutPanel.Location = new Point(8, 8);
        browseLayoutPanel.Name = "browseLayoutPanel";
        browseLayoutPanel.RowCount = 2;
        browseLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        browseLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        browseLayoutPanel.Size = new Size(1040, 502);
        browseLayoutPanel.TabIndex = 0;
        // 
        // browseToolbarPanel
        // 
        browseToolbarPanel.BackColor = Color.FromArgb(7, 16, 24);
        browseToolbarPanel.ColumnCount = 3;
        browseToolbarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        browseToolbarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250F));
        browseToolbarPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
        browseToolbarPanel.Controls.Add(searchTextBox, 0, 0);
        browseToolbarPanel.Controls.Add(sameResolutionCheckBox, 1, 0);
        browseToolbarPanel.Controls.Add(refreshButton, 2, 0);
        browseToolbarPanel.Dock = DockStyle.Fill;
        browseToolbarPanel.Location = new Point(3, 3);
        browseToolbarPanel.Name = "browseToolbarPanel";
        browseToolbarPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        browseToolbarPanel.Size = new Size(1034, 40);
        browseToolbarPanel.TabIndex = 0;
        // 
        // searchTextBox
        // 
        searchTextBox.BackColor = Color.FromArgb(18, 35, 49);
        searchTextBox.BorderStyle = BorderStyle.FixedSingle;
        searchTextBox.Dock = DockStyle.Fill;
        searchTextBox.ForeColor = Color.FromArgb(233, 244, 247);
        searchTextBox.Location = new Point(0, 5);
        searchTextBox.Margin = new Padding(0, 5, 8, 5);
        searchTextBox.Name = "searchTextBox";
        searchTextBox.PlaceholderText = "Search by configuration name or description";
        searchTextBox.Size = new Size(724, 23);
        searchTextBox.TabIndex = 0;
        // 
        // sameResolutionCheckBox
        // 
        sameResolutionCheckBox.AccessibleName = "Show calibrations matching the target resolution only";
        sameResolutionCheckBox.Appearance = Appearance.Button;
        sameResolutionCheckBox.Dock = DockStyle.Fill;
        sameResolutionCheckBox.FlatAppearance.BorderSize = 0;
        sameResolutionCheckBox.FlatStyle = FlatStyle.Flat;
        sameResolutionCheckBox.ForeColor = Color.FromArgb(233, 244, 247);
        sameResolutionCheckBox.Location = new Point(732, 5);
        sameResolutionCheckBox.Margin = new Padding(0, 5, 8, 5);
        sameResolutionCheckBox.Name = "sameResolutionCheckBox";
        sameResolutionCheckBox.Size = new Size(242, 30);
        sameResolutionCheckBox.TabIndex = 1;
        sameResolutionCheckBox.Text = "Match target resolution only";
        fieldToolTip.SetToolTip(sameResolutionCheckBox, "Show only uploads with the same resolution as the target process.");
        sameResolutionCheckBox.UseVisualStyleBackColor = true;
        // 
        // refreshButton
        // 
        refreshButton.AccessibleName = "Refresh calibration library";
        refreshButton.BackColor = Color.FromArgb(18, 35, 49);
        refreshButton.Dock = DockStyle.Fill;
        refreshButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        refreshButton.FlatStyle = FlatStyle.Flat;
        refreshButton.ForeColor = Color.FromArgb(233, 244, 247);
        refreshButton.Image = (Image)resources.GetObject("refreshButton.Image");
        refreshButton.Location = new Point(982, 5);
        refreshButton.Margin = new Padding(0, 5, 0, 5);
        refreshButton.Name = "refreshButton";
        refreshButton.Size = new Size(52, 30);
        refreshButton.TabIndex = 2;
        fieldToolTip.SetToolTip(refreshButton, "Refresh shared calibrations.");
        refreshButton.UseVisualStyleBackColor = false;
        // 
        // browseSplitContainer
        // 
        browseSplitContainer.BackColor = Color.FromArgb(7, 16, 24);
        browseSplitContainer.Dock = DockStyle.Fill;
        browseSplitContainer.FixedPanel = FixedPanel.Panel1;
        browseSplitContainer.Location = new Point(3, 49);
        browseSplitContainer.Name = "browseSplitContainer";
        browseSplitContainer.Panel1.BackColor = Color.FromArgb(7, 16, 24);
        browseSplitContainer.Panel1.Controls.Add(availableGroup);
        browseSplitContainer.Panel2.BackColor = Color.FromArgb(7, 16, 24);
        browseSplitContainer.Panel2.Controls.Add(copyRegionsGroup);
        browseSplitContainer.Size = new Size(1034, 450);
        browseSplitContainer.SplitterDistance = 412;
        browseSplitContainer.SplitterWidth = 8;
        browseSplitContainer.TabIndex = 1;
        // 
        // availableGroup
        // 
        availableGroup.BackColor = Color.FromArgb(13, 25, 36);
        availableGroup.Controls.Add(availableLayoutPanel);
        availableGroup.Dock = DockStyle.Fill;
        availableGroup.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        availableGroup.ForeColor = Color.FromArgb(233, 244, 247);
        availableGroup.Location = new Point(0, 0);
        availableGroup.Name = "availableGroup";
        availableGroup.Padding = new Padding(12, 22, 12, 12);
        availableGroup.Size = new Size(412, 450);
        availableGroup.TabIndex = 0;
        availableGroup.TabStop = false;
        availableGroup.Text = "Uploaded configurations";
        // 
        // availableLayoutPanel
        // 
        availableLayoutPanel.BackColor = Color.FromArgb(13, 25, 36);
        availableLayoutPanel.ColumnCount = 1;
        availableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        availableLayoutPanel.Controls.Add(calibrationListView, 0, 0);
        availableLayoutPanel.Controls.Add(paginationLayoutPanel, 0, 1);
        availableLayoutPanel.Dock = DockStyle.Fill;
        availableLayoutPanel.Location = new Point(12, 39);
        availableLayoutPanel.Margin = new Padding(0);
        availableLayoutPanel.Name = "availableLayoutPanel";
        availableLayoutPanel.RowCount = 2;
        availableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        availableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        availableLayoutPanel.Size = new Size(388, 399);
        availableLayoutPanel.TabIndex = 0;
        // 
        // calibrationListView
        // 
        calibrationListView.BackColor = Color.FromArgb(13, 25, 36);
        calibrationListView.BorderStyle = BorderStyle.FixedSingle;
        calibrationListView.Columns.AddRange(new ColumnHeader[] { resolutionColumn, nameColumn, descriptionColumn, uploadedColumn, regionsColumn });
        calibrationListView.Dock = DockStyle.Fill;
        calibrationListView.Font = new Font("Segoe UI", 9F);
        calibrationListView.ForeColor = Color.FromArgb(220, 234, 239);
        calibrationListView.FullRowSelect = true;
        calibrationListView.GridLines = true;
        calibrationListView.Location = new Point(0, 0);
        calibrationListView.Margin = new Padding(0);
        calibrationListView.MultiSelect = false;
        calibrationListView.Name = "calibrationListView";
        calibrationListView.Size = new Size(388, 355);
        calibrationListView.TabIndex = 0;
        calibrationListView.UseCompatibleStateImageBehavior = false;
        calibrationListView.View = View.Details;
        // 
        // resolutionColumn
        // 
        resolutionColumn.Text = "Resolution";
        resolutionColumn.Width = 96;
        // 
        // nameColumn
        // 
        nameColumn.Text = "Name";
        nameColumn.Width = 145;
        // 
        // descriptionColumn
        // 
        descriptionColumn.Text = "Description";
        descriptionColumn.Width = 260;
        // 
        // uploadedColumn
        // 
        uploadedColumn.Text = "Uploaded";
        uploadedColumn.Width = 100;
        // 
        // regionsColumn
        // 
        regionsColumn.Text = "Regions";
        regionsColumn.Width = 65;
        // 
        // paginationLayoutPanel
        // 
        paginationLayoutPanel.BackColor = Color.FromArgb(13, 25, 36);
        paginationLayoutPanel.ColumnCount = 4;
        paginationLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        paginationLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
        paginationLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
        paginationLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
        paginationLayoutPanel.Controls.Add(previousPageButton, 1, 0);
        paginationLayoutPanel.Controls.Add(pageLabel, 2, 0);
        paginationLayoutPanel.Controls.Add(nextPageButton, 3, 0);
        paginationLayoutPanel.Dock = DockStyle.Fill;
        paginationLayoutPanel.Location = new Point(0, 355);
        paginationLayoutPanel.Margin = new Padding(0);
        paginationLayoutPanel.Name = "paginationLayoutPanel";
        paginationLayoutPanel.RowCount = 1;
        paginationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        paginationLayoutPanel.Size = new Size(388, 44);
        paginationLayoutPanel.TabIndex = 1;
        // 
        // previousPageButton
        // 
        previousPageButton.AccessibleName = "Previous calibration page";
        previousPageButton.BackColor = Color.FromArgb(18, 35, 49);
        previousPageButton.Dock = DockStyle.Fill;
        previousPageButton.Enabled = false;
        previousPageButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        previousPageButton.FlatStyle = FlatStyle.Flat;
        previousPageButton.ForeColor = Color.FromArgb(233, 244, 247);
        previousPageButton.Image = (Image)resources.GetObject("previousPageButton.Image");
        previousPageButton.Location = new Point(164, 7);
        previousPageButton.Margin = new Padding(0, 7, 4, 5);
        previousPageButton.Name = "previousPageButton";
        previousPageButton.Size = new Size(40, 32);
        previousPageButton.TabIndex = 0;
        fieldToolTip.SetToolTip(previousPageButton, "Show the previous page of calibration uploads.");
        previousPageButton.UseVisualStyleBackColor = false;
        // 
        // pageLabel
        // 
        pageLabel.AutoEllipsis = true;
        pageLabel.Dock = DockStyle.Fill;
        pageLabel.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
        pageLabel.ForeColor = Color.FromArgb(138, 165, 181);
        pageLabel.Location = new Point(208, 0);
        pageLabel.Margin = new Padding(0);
        pageLabel.Name = "pageLabel";
        pageLabel.Size = new Size(136, 44);
        pageLabel.TabIndex = 1;
        pageLabel.Text = "Page 1 of 1";
        pageLabel.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // nextPageButton
        // 
        nextPageButton.AccessibleName = "Next calibration page";
        nextPageButton.BackColor = Color.FromArgb(18, 35, 49);
        nextPageButton.Dock = DockStyle.Fill;
        nextPageButton.Enabled = false;
        nextPageButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        nextPageButton.FlatStyle = FlatStyle.Flat;
        nextPageButton.ForeColor = Color.FromArgb(233, 244, 247);
        nextPageButton.Image = (Image)resources.GetObject("nextPageButton.Image");
        nextPageButton.Location = new Point(348, 7);
        nextPageButton.Margin = new Padding(4, 7, 0, 5);
        nextPageButton.Name = "nextPageButton";
        nextPageButton.Size = new Size(40, 32);
        nextPageButton.TabIndex = 2;
        fieldToolTip.SetToolTip(nextPageButton, "Show the next page of calibration uploads.");
        nextPageButton.UseVisualStyleBackColor = false;
        // 
        // copyRegionsGroup
        // 
        copyRegionsGroup.BackColor = Color.FromArgb(13, 25, 36);
        copyRegionsGroup.Controls.Add(copyRegionsLayout);
        copyRegionsGroup.Dock = DockStyle.Fill;
        copyRegionsGroup.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        copyRegionsGroup.ForeColor = Color.FromArgb(233, 244, 247);
        copyRegionsGroup.Location = new Point(0, 0);
        copyRegionsGroup.Name = "copyRegionsGroup";
        copyRegionsGroup.Padding = new Padding(12, 22, 12, 12);
        copyRegionsGroup.Size = new Size(614, 450);
        copyRegionsGroup.TabIndex = 0;
        copyRegionsGroup.TabStop = false;
        copyRegionsGroup.Text = "Regions to copy";
        // 
        // copyRegionsLayout
        // 
        copyRegionsLayout.BackColor = Color.FromArgb(13, 25, 36);
        copyRegionsLayout.ColumnCount = 1;
        copyRegionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        copyRegionsLayout.Controls.Add(copyHintLabel, 0, 0);
        copyRegionsLayout.Controls.Add(copyRegionsList, 0, 1);
        copyRegionsLayout.Controls.Add(ratingLayoutPanel, 0, 2);
        copyRegionsLayout.Controls.Add(copyButton, 0, 3);
        copyRegionsLayout.Dock = DockStyle.Fill;
        copyRegionsLayout.Location = new Point(12, 39);
        copyRegionsLayout.Name = "copyRegionsLayout";
        copyRegionsLayout.RowCount = 4;
        copyRegionsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        copyRegionsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        copyRegionsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        copyRegionsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        copyRegionsLayout.Size = new Size(590, 399);
        copyRegionsLayout.TabIndex = 0;
        // 
        // copyHintLabel
        // 
        copyHintLabel.Dock = DockStyle.Fill;
        copyHintLabel.Font = new Font("Segoe UI", 9F);
        copyHintLabel.ForeColor = Color.FromArgb(138, 165, 181);
        copyHintLabel.Location = new Point(3, 0);
        copyHintLabel.Name = "copyHintLabel";
        copyHintLabel.Size = new Size(584, 42);
        copyHintLabel.TabIndex = 0;
        copyHintLabel.Text = "Select an upload, then uncheck any local regions you want to preserve.";
        copyHintLabel.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // copyRegionsList
        // 
        copyRegionsList.BackColor = Color.FromArgb(13, 25, 36);
        copyRegionsList.BorderStyle = BorderStyle.FixedSingle;
        copyRegionsList.CheckOnClick = true;
        copyRegionsList.Dock = DockStyle.Fill;
        copyRegionsList.Font = new Font("Segoe UI", 9F);
        copyRegionsList.ForeColor = Color.FromArgb(220, 234, 239);
        copyRegionsList.Location = new Point(3, 45);
        copyRegionsList.Name = "copyRegionsList";
        copyRegionsList.Size = new Size(584, 251);
        copyRegionsList.TabIndex = 1;
        // 
        // ratingLayoutPanel
        // 
        ratingLayoutPanel.ColumnCount = 3;
        ratingLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        ratingLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
        ratingLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
        ratingLayoutPanel.Controls.Add(ratingLabel, 0, 0);
        ratingLayoutPanel.Controls.Add(rateUpButton, 1, 0);
        ratingLayoutPanel.Controls.Add(rateDownButton, 2, 0);
        ratingLayoutPanel.Dock = DockStyle.Fill;
        ratingLayoutPanel.Location = new Point(0, 299);
        ratingLayoutPanel.Margin = new Padding(0);
        ratingLayoutPanel.Name = "ratingLayoutPanel";
        ratingLayoutPanel.RowCount = 1;
        ratingLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        ratingLayoutPanel.Size = new Size(590, 48);
        ratingLayoutPanel.TabIndex = 2;
        // 
        // ratingLabel
        // 
        ratingLabel.Dock = DockStyle.Fill;
        ratingLabel.ForeColor = Color.FromArgb(138, 165, 181);
        ratingLabel.Location = new Point(3, 0);
        ratingLabel.Name = "ratingLabel";
        ratingLabel.Size = new Size(488, 48);
        ratingLabel.TabIndex = 0;
        ratingLabel.Text = "Select a calibration to rate it.";
        ratingLabel.TextAlign = ContentAlignment.MiddleLeft;
        fieldToolTip.SetToolTip(ratingLabel, "Shows community thumbs-up and thumbs-down totals.");
        // 
        // rateUpButton
        // 
        rateUpButton.AccessibleName = "Rate calibration thumbs up";
        rateUpButton.BackColor = Color.FromArgb(18, 35, 49);
        rateUpButton.Dock = DockStyle.Fill;
        rateUpButton.Enabled = false;
        rateUpButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        rateUpButton.FlatStyle = FlatStyle.Flat;
        rateUpButton.ForeColor = Color.FromArgb(233, 244, 247);
        rateUpButton.Image = (Image)resources.GetObject("rateUpButton.Image");
        rateUpButton.Location = new Point(498, 4);
        rateUpButton.Margin = new Padding(4);
        rateUpButton.Name = "rateUpButton";
        rateUpButton.Size = new Size(40, 40);
        rateUpButton.TabIndex = 1;
        fieldToolTip.SetToolTip(rateUpButton, "Rate the selected calibration with a thumbs up.");
        rateUpButton.UseVisualStyleBackColor = false;
        // 
        // rateDownButton
        // 
        rateDownButton.AccessibleName = "Rate calibration thumbs down";
        rateDownButton.BackColor = Color.FromArgb(18, 35, 49);
        rateDownButton.Dock = DockStyle.Fill;
        rateDownButton.Enabled = false;
        rateDownButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        rateDownButton.FlatStyle = FlatStyle.Flat;
        rateDownButton.ForeColor = Color.FromArgb(233, 244, 247);
        rateDownButton.Image = (Image)resources.GetObject("rateDownButton.Image");
        rateDownButton.Location = new Point(546, 4);
        rateDownButton.Margin = new Padding(4);
        rateDownButton.Name = "rateDownButton";
        rateDownButton.Size = new Size(40, 40);
        rateDownButton.TabIndex = 2;
        fieldToolTip.SetToolTip(rateDownButton, "Rate the selected calibration with a thumbs down.");
        rateDownButton.UseVisualStyleBackColor = false;
        // 
        // copyButton
        // 
        copyButton.AccessibleName = "Copy selected calibration regions";
        copyButton.BackColor = Color.FromArgb(11, 111, 135);
        copyButton.Dock = DockStyle.Right;
        copyButton.Enabled = false;
        copyButton.FlatAppearance.BorderColor = Color.FromArgb(35, 213, 232);
        copyButton.FlatStyle = FlatStyle.Flat;
        copyButton.ForeColor = Color.FromArgb(233, 244, 247);
        copyButton.Image = (Image)resources.GetObject("copyButton.Image");
        copyButton.Location = new Point(467, 350);
        copyButton.Name = "copyButton";
        copyButton.Size = new Size(120, 46);
        copyButton.TabIndex = 2;
        fieldToolTip.SetToolTip(copyButton, "Copy the checked regions into this calibration.");
        copyButton.UseVisualStyleBackColor = false;
        // 
        // shareTab
        // 
        shareTab.BackColor = Color.FromArgb(7, 16, 24);
        shareTab.Controls.Add(shareLayoutPanel);
        shareTab.ForeColor = Color.FromArgb(233, 244, 247);
        shareTab.Location = new Point(4, 40);
        shareTab.Name = "shareTab";
        shareTab.Padding = new Padding(12);
        shareTab.Size = new Size(1056, 518);
        shareTab.TabIndex = 1;
        shareTab.Text = "Share Mine";
        // 
        // shareLayoutPanel
        // 
        shareLayoutPanel.BackColor = Color.FromArgb(7, 16, 24);
        shareLayoutPanel.ColumnCount = 2;
        shareLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        shareLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shareLayoutPanel.Controls.Add(shareNameLabel, 0, 0);
        shareLayoutPanel.Controls.Add(shareNameTextBox, 1, 0);
        shareLayoutPanel.Controls.Add(shareDescriptionLabel, 0, 1);
        shareLayoutPanel.Controls.Add(shareDescriptionTextBox, 1, 1);
        shareLayoutPanel.Controls.Add(shareRegionsLabel, 0, 2);
        shareLayoutPanel.Controls.Add(shareRegionsList, 1, 2);
        shareLayoutPanel.Controls.Add(shareHintLabel, 1, 3);
        shareLayoutPanel.Controls.Add(shareButton, 1, 4);
        shareLayoutPanel.Dock = DockStyle.Fill;
        shareLayoutPanel.Location = new Point(12, 12);
        shareLayoutPanel.Name = "shareLayoutPanel";
        shareLayoutPanel.RowCount = 5;
        shareLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        shareLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 94F));
        shareLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shareLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
        shareLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        shareLayoutPanel.Size = new Size(1032, 494);
        shareLayoutPanel.TabIndex = 0;
        // 
        // shareNameLabel
        // 
        shareNameLabel.Dock = DockStyle.Fill;
        shareNameLabel.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
        shareNameLabel.ForeColor = Color.FromArgb(138, 165, 181);
        shareNameLabel.Location = new Point(0, 4);
        shareNameLabel.Margin = new Padding(0, 4, 10, 4);
        shareNameLabel.Name = "shareNameLabel";
        shareNameLabel.Size = new Size(140, 38);
        shareNameLabel.TabIndex = 0;
        shareNameLabel.Text = "Configuration name";
        fieldToolTip.SetToolTip(shareNameLabel, "Enter a short name that helps others recognize this calibration.");
        // 
        // shareNameTextBox
        // 
        shareNameTextBox.BackColor = Color.FromArgb(18, 35, 49);
        shareNameTextBox.BorderStyle = BorderStyle.FixedSingle;
        shareNameTextBox.Dock = DockStyle.Fill;
        shareNameTextBox.ForeColor = Color.FromArgb(233, 244, 247);
        shareNameTextBox.Location = new Point(150, 4);
        shareNameTextBox.Margin = new Padding(0, 4, 0, 4);
        shareNameTextBox.Name = "shareNameTextBox";
        shareNameTextBox.Size = new Size(882, 23);
        shareNameTextBox.TabIndex = 1;
        fieldToolTip.SetToolTip(shareNameTextBox, "Enter a short name that helps others recognize this calibration.");
        // 
        // shareDescriptionLabel
        // 
        shareDescriptionLabel.Dock = DockStyle.Fill;
        shareDescriptionLabel.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
        shareDescriptionLabel.ForeColor = Color.FromArgb(138, 165, 181);
        shareDescriptionLabel.Location = new Point(0, 50);
        shareDescriptionLabel.Margin = new Padding(0, 4, 10, 4);
        shareDescriptionLabel.Name = "shareDescriptionLabel";
        shareDescriptionLabel.Size = new Size(140, 86);
        shareDescriptionLabel.TabIndex = 2;
        shareDescriptionLabel.Text = "Description";
        fieldToolTip.SetToolTip(shareDescriptionLabel, "Describe the HUD or setup this calibration is intended for.");
        // 
        // shareDescriptionTextBox
        // 
        shareDescriptionTextBox.BackColor = Color.FromArgb(18, 35, 49);
        shareDescriptionTextBox.BorderStyle = BorderStyle.FixedSingle;
        shareDescriptionTextBox.Dock = DockStyle.Fill;
        shareDescriptionTextBox.ForeColor = Color.FromArgb(233, 244, 247);
        shareDescriptionTextBox.Location = new Point(150, 50);
        shareDescriptionTextBox.Margin = new Padding(0, 4, 0, 4);
        shareDescriptionTextBox.Multiline = true;
        shareDescriptionTextBox.Name = "shareDescriptionTextBox";
        shareDescriptionTextBox.ScrollBars = ScrollBars.Vertical;
        shareDescriptionTextBox.Size = new Size(882, 86);
        shareDescriptionTextBox.TabIndex = 3;
        fieldToolTip.SetToolTip(shareDescriptionTextBox, "Describe the HUD or setup this calibration is intended for.");
        // 
        // shareRegionsLabel
        // 
        shareRegionsLabel.Dock = DockStyle.Fill;
        shareRegionsLabel.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
        shareRegionsLabel.ForeColor = Color.FromArgb(138, 165, 181);
        shareRegionsLabel.Location = new Point(0, 144);
        shareRegionsLabel.Margin = new Padding(0, 4, 10, 4);
        shareRegionsLabel.Name = "shareRegionsLabel";
        shareRegionsLabel.Size = new Size(140, 246);
        shareRegionsLabel.TabIndex = 4;
        shareRegionsLabel.Text = "Regions to share";
        fieldToolTip.SetToolTip(shareRegionsLabel, "Choose which calibrated regions to include in the upload.");
        // 
        // shareRegionsList
        // 
        shareRegionsList.BackColor = Color.FromArgb(13, 25, 36);
        shareRegionsList.BorderStyle = BorderStyle.FixedSingle;
        shareRegionsList.CheckOnClick = true;
        shareRegionsList.Dock = DockStyle.Fill;
        shareRegionsList.ForeColor = Color.FromArgb(220, 234, 239);
        shareRegionsList.Location = new Point(153, 143);
        shareRegionsList.Name = "shareRegionsList";
        shareRegionsList.Size = new Size(876, 248);
        shareRegionsList.TabIndex = 5;
        // 
        // shareHintLabel
        // 
        shareHintLabel.Dock = DockStyle.Fill;
        shareHintLabel.ForeColor = Color.FromArgb(138, 165, 181);
        shareHintLabel.Location = new Point(153, 394);
        shareHintLabel.Name = "shareHintLabel";
        shareHintLabel.Size = new Size(876, 46);
        shareHintLabel.TabIndex = 6;
        shareHintLabel.Text = "Only checked regions are uploaded. Screenshots, process details, route stops, and the final return spot are never included.";
        shareHintLabel.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // shareButton
        // 
        shareButton.AccessibleName = "Share selected calibration regions";
        shareButton.BackColor = Color.FromArgb(11, 111, 135);
        shareButton.Dock = DockStyle.Right;
        shareButton.FlatAppearance.BorderColor = Color.FromArgb(35, 213, 232);
        shareButton.FlatStyle = FlatStyle.Flat;
        shareButton.ForeColor = Color.FromArgb(233, 244, 247);
        shareButton.Image = (Image)resources.GetObject("shareButton.Image");
        shareButton.Location = new Point(909, 443);
        shareButton.Name = "shareButton";
        shareButton.Size = new Size(120, 48);
        shareButton.TabIndex = 7;
        fieldToolTip.SetToolTip(shareButton, "Upload the checked regions for moderation.");
        shareButton.UseVisualStyleBackColor = false;
        // 
        // footerLayoutPanel
        // 
        footerLayoutPanel.ColumnCount = 2;
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        footerLayoutPanel.Controls.Add(statusLabel, 0, 0);
        footerLayoutPanel.Controls.Add(closeButton, 1, 0);
        footerLayoutPanel.Dock = DockStyle.Fill;
        footerLayoutPanel.Location = new Point(18, 648);
        footerLayoutPanel.Margin = new Padding(0);
        footerLayoutPanel.Name = "footerLayoutPanel";
        footerLayoutPanel.Padding = new Padding(0, 8, 0, 0);
        footerLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        footerLayoutPanel.Size = new Size(1064, 58);
        footerLayoutPanel.TabIndex = 2;
        // 
        // statusLabel
        // 
        statusLabel.AutoEllipsis = true;
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.ForeColor = Color.FromArgb(138, 165, 181);
        statusLabel.Location = new Point(3, 8);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(938, 50);
        statusLabel.TabIndex = 0;
        statusLabel.Text = "Loading community calibrations…";
        statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // closeButton
        // 
        closeButton.AccessibleName = "Close calibration library";
        closeButton.BackColor = Color.FromArgb(18, 35, 49);
        closeButton.DialogResult = DialogResult.Cancel;
        closeButton.Dock = DockStyle.Fill;
        closeButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        closeButton.FlatStyle = FlatStyle.Flat;
        closeButton.ForeColor = Color.FromArgb(233, 244, 247);
        closeButton.Image = (Image)resources.GetObject("closeButton.Image");
        closeButton.Location = new Point(952, 8);
        closeButton.Margin = new Padding(8, 0, 0, 0);
        closeButton.Name = "closeButton";
        closeButton.Size = new Size(112, 50);
        closeButton.TabIndex = 1;
        fieldToolTip.SetToolTip(closeButton, "Close the calibration library.");
        closeButton.UseVisualStyleBackColor = false;
        // 
        // pictureBox1
        // 
        pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
        pictureBox1.Location = new Point(4, 3);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new Size(54, 54);
        pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
        pictureBox1.TabIndex = 3;
        pictureBox1.TabStop = false;
        // 
        // CalibrationLibraryForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(7, 16, 24);
        ClientSize = new Size(1100, 720);
        Controls.Add(rootLayoutPanel);
        Font = new Font("Segoe UI", 9F);
        Icon = (Icon)resources.GetObject("$this.Icon");
        MinimumSize = new Size(920, 620);
        Name = "CalibrationLibraryForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Game Auto • Calibration Library";
        rootLayoutPanel.ResumeLayout(false);
        headerPanel.ResumeLayout(false);
        headerPanel.PerformLayout();
        libraryTabs.ResumeLayout(false);
        browseTab.ResumeLayout(false);
        browseLayoutPanel.ResumeLayout(false);
        browseToolbarPanel.ResumeLayout(false);
        browseToolbarPanel.PerformLayout();
        browseSplitContainer.Panel1.ResumeLayout(false);
        browseSplitContainer.Panel2.ResumeLayout(false);
        ((ISupportInitialize)browseSplitContainer).EndInit();
        browseSplitContainer.ResumeLayout(false);
        availableGroup.ResumeLayout(false);
        availableLayoutPanel.ResumeLayout(false);
        paginationLayoutPanel.ResumeLayout(false);
        copyRegionsGroup.ResumeLayout(false);
        copyRegionsLayout.ResumeLayout(false);
        ratingLayoutPanel.ResumeLayout(false);
        shareTab.ResumeLayout(false);
        shareLayoutPanel.ResumeLayout(false);
        shareLayoutPanel.PerformLayout();
        footerLayoutPanel.ResumeLayout(false);
        ((ISupportInitialize)pictureBox1).EndInit();
        ResumeLayout(false);
    }

    /// <summary>
    /// Pairs a catalog definition with a region; Region.Id is the value copied or uploaded.
    /// </summary>
    private sealed record RegionChoice(
        SharedCalibrationRegionDefinition Definition,
        SharedCalibrationRegion Region)
    {
        /// <summary>
        /// The percent sign is literal text, so AccuracyRating is printed as stored with two
        /// decimals, for example "97.50% accuracy".
        /// </summary>
        public override string ToString() => $"{Definition.DisplayName}  •  {Region.AccuracyRating:0.00}% accuracy";
    }
}
