/*
 * Drives the AutoCAD translation workspace for one project drawing. It loads the stored
 * translation session, groups its units into rows by normalized text, and exposes filters,
 * counters, detail fields and commands to translate, edit, clear and write translations back into
 * the open drawing. Every change replaces the immutable _session with a `with` copy and then calls
 * RebuildRows or ApplyFilter/UpdateCounts, so the grid always shows rows rebuilt from the current
 * session. Loading runs in a fixed order (session, batch filter, glossary refs, toolbar config,
 * rows, Xrecord prefill) because later steps read values the earlier ones set. Toolbar and
 * writeback-style edits are saved to the per-drawing task config through SaveTaskConfig, and
 * _isSyncingWritebackConfig suppresses those saves while the code itself pushes values in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Threading;
using Pelrenor.Core.Documents;
using Pelrenor.Core.Knowledge;
using Pelrenor.Core.Projects;
using Pelrenor.Core.Sessions;
using Pelrenor.Core.Writeback;
using Pelrenor.Plugin.AutoCAD.Writeback;
using Pelrenor.Plugin.AutoCAD.LocalRuntime;
using Pelrenor.Plugin.AutoCAD.UI;
using Pelrenor.Core.Translation;
using AutoCadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using IOPath = System.IO.Path;

namespace Pelrenor.Plugin.AutoCAD.ViewModels;

public sealed partial class WorkspaceViewModel : ObservableObject, IDisposable {
    /// <summary>
    /// Serilog logger tagged with this class as its source context, shared by all instances.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext<WorkspaceViewModel>();

    /// <summary>
    /// Path of the DWG this workspace serves. It names the placeholder session and the backup
    /// files, and it is the source that backups are copied from.
    /// </summary>
    private readonly string _dwgFilePath;
    /// <summary>
    /// Together with _drawingId, this is the key for every ProjectStore read and write made here
    /// (session, task config, manifest).
    /// </summary>
    private readonly string _projectId;
    private readonly string _drawingId;
    /// <summary>
    /// Current translation session. It is never mutated in place, only replaced by `with` copies,
    /// so a failure halfway through a projection leaves the previous session intact. It holds a
    /// placeholder until LoadDataAsync succeeds.
    /// </summary>
    private TranslationSession _session;
    private readonly ProjectStore _projectStore;
    /// <summary>
    /// Translator settings read once from the user's documents folder. They supply language
    /// fallbacks and the translator display label.
    /// </summary>
    private TranslatorConfig _config;
    /// <summary>
    /// Per-drawing task settings. A successful SaveTaskConfig replaces it, and WritebackAsync reads
    /// its layer and style overrides from here rather than from the text inputs.
    /// </summary>
    private TaskConfig _taskConfig;
    /// <summary>
    /// Non-null only while TranslateAsync is running. Dispose cancels it, which ends the run
    /// through OperationCanceledException.
    /// </summary>
    private CancellationTokenSource _translateCts;
    /// <summary>
    /// Taken from the pool on the first translation and reused by later runs, so the translation
    /// process outlives each individual run.
    /// </summary>
    private AgentWorkflowProcessClient _agentWorkflowClient;

    /// <summary>
    /// One row per group of units that share normalized text. RebuildRows recreates it from
    /// _session, and FilteredUnits is a filtered view of it.
    /// </summary>
    private List<TranslationUnitRow> _allRows = [];
    /// <summary>
    /// Batch number passed to ExtractionBatchScope. Null means all batches. Translate, writeback,
    /// counters and the grid filter all use the same scope.
    /// </summary>
    private int? _batchFilter;
    /// <summary>
    /// Paths of glossary CSV files attached to this drawing. They feed LoadKnowledgeBase and are
    /// copied into the session on save.
    /// </summary>
    private string[] _glossaryRefs = [];
    /// <summary>
    /// Set while code assigns bound writeback properties programmatically, so their change
    /// callbacks skip SaveTaskConfig and do not persist a half-applied config.
    /// </summary>
    private bool _isSyncingWritebackConfig;
    /// <summary>
    /// Last layer and style settings built from or pushed into the inputs. SyncStyleInputs reads
    /// the style copy to fill the text boxes.
    /// </summary>
    private WritebackLayerSettings _writebackLayerSettings = new();
    private WritebackStyleSettings _writebackStyleSettings = new();
    /// <summary>
    /// Every CSV found in the glossary folder during the last BuildGlossaryRefs. The drawer lists
    /// only these files.
    /// </summary>
    private List<GlossaryFileInfo> _allGlossaryFiles = [];
    /// <summary>
    /// Paths marked true in the folder's .meta.json. They are always attached and are flagged as
    /// global in the drawer.
    /// </summary>
    private HashSet<string> _cachedGlobalGlossaryPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null shows every status. Otherwise only rows whose unit has this status pass ApplyFilter.
    /// </summary>
    private TranslationUnitStatus? _statusFilter;

    // ── 状态属性 ──

    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// IsLoading is cleared only after a complete load. The failure paths leave it true and set
    /// IsLoadFailed, and ReloadData resets both flags before trying again.
    /// </summary>
    [ObservableProperty] private bool _isLoadFailed;
    [ObservableProperty] private string _loadStatusText = "";
    /// <summary>
    /// ApplyFilter replaces this collection instead of editing it, so the view rebinds to the new
    /// instance each time.
    /// </summary>
    [ObservableProperty] private ObservableCollection<TranslationUnitRow> _filteredUnits = new();
    [ObservableProperty] private TranslationUnitRow _selectedRow;
    /// <summary>
    /// Counts units in the batch scope, not grouped rows, so it can be larger than the number of
    /// rows shown.
    /// </summary>
    [ObservableProperty] private int _totalUnits;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _selectedCount;

    /// <summary>
    /// Status counters count units in the current batch scope. TranslatedCount also includes
    /// reviewed units.
    /// </summary>
    [ObservableProperty] private int _extractedCount;
    [ObservableProperty] private int _translatedCount;
    [ObservableProperty] private int _writtenCount;
    [ObservableProperty] private int _failedCount;

    // ── 批次筛选（ObservableCollection 承载，按设计稿格式渲染） ──

    public ObservableCollection<BatchFilterItem> BatchFilterItems { get; } = [];
    /// <summary>
    /// BuildBatchFilter assigns the backing field directly and raises the notification afterwards,
    /// so this change callback does not run while the list is half built.
    /// </summary>
    [ObservableProperty] private BatchFilterItem _selectedBatchFilterItem;

    // ── 语言 ──

    [ObservableProperty] private LanguageItem _selectedSourceLanguage;
    [ObservableProperty] private LanguageItem _selectedTargetLanguage;

    /// <summary>The translator's language codes in source order; the new-project dialog offers the same list.</summary>
    internal static IReadOnlyList<LanguageItem> Languages { get; } = [
        new("zh", "中文"), new("en", "英语"), new("jp", "日语"), new("kor", "韩语"),
        new("fra", "法语"), new("de", "德语"), new("ru", "俄语"), new("spa", "西班牙语"),
        new("pt", "葡萄牙语"), new("it", "意大利语"), new("ara", "阿拉伯语"), new("vie", "越南语"),
        new("cht", "繁体中文")
    ];

    /// <summary>
    /// Copies the shared Languages list. Its first entry is the fallback when a configured source
    /// code is not listed.
    /// </summary>
    public ObservableCollection<LanguageItem> SourceLanguages { get; } = new(Languages);

    /// <summary>
    /// Same codes as Languages but with "en" first, so English becomes the fallback when a
    /// configured target code is not listed.
    /// </summary>
    public ObservableCollection<LanguageItem> TargetLanguages { get; } = new() {
        new("en", "英语"), new("zh", "中文"), new("jp", "日语"), new("kor", "韩语"),
        new("fra", "法语"), new("de", "德语"), new("ru", "俄语"), new("spa", "西班牙语"),
        new("pt", "葡萄牙语"), new("it", "意大利语"), new("ara", "阿拉伯语"), new("vie", "越南语"),
        new("cht", "繁体中文")
    };

    // ── 专业与回写策略 ──

    [ObservableProperty] private DomainItem _selectedDomainItem;
    /// <summary>
    /// The key is passed to WritebackPlanBuilder. Only "clone_to_layer" makes layer consolidation
    /// available.
    /// </summary>
    [ObservableProperty] private WritebackModeItem _selectedWritebackModeItem;
    [ObservableProperty] private bool _isConsolidateLayer = true;
    /// <summary>
    /// WritebackAsync passes the saved layer and style overrides to the plan builder only when the
    /// stored task config has this enabled.
    /// </summary>
    [ObservableProperty] private bool _advancedWritebackEnabled;
    /// <summary>
    /// Per-entity-type target layer names. SaveTaskConfig trims them into WritebackLayerSettings.
    /// </summary>
    [ObservableProperty] private string _dbTextLayer = string.Empty;
    [ObservableProperty] private string _mTextLayer = string.Empty;
    [ObservableProperty] private string _attributeReferenceLayer = string.Empty;
    [ObservableProperty] private string _dimensionLayer = string.Empty;
    [ObservableProperty] private string _dbTextFont = string.Empty;
    [ObservableProperty] private string _mTextFont = string.Empty;
    [ObservableProperty] private string _attributeReferenceFont = string.Empty;
    [ObservableProperty] private string _dimensionFont = string.Empty;
    /// <summary>
    /// Heights and width factors are held as text. BuildStyle turns anything that is not a positive
    /// invariant-culture number into null, meaning no override.
    /// </summary>
    [ObservableProperty] private string _dbTextHeight = string.Empty;
    [ObservableProperty] private string _mTextHeight = string.Empty;
    [ObservableProperty] private string _attributeReferenceHeight = string.Empty;
    [ObservableProperty] private string _dimensionHeight = string.Empty;
    [ObservableProperty] private string _dbTextWidthFactor = string.Empty;
    [ObservableProperty] private string _mTextWidthFactor = string.Empty;
    [ObservableProperty] private string _attributeReferenceWidthFactor = string.Empty;
    [ObservableProperty] private string _dimensionWidthFactor = string.Empty;
    [ObservableProperty] private string _dbTextColor = string.Empty;
    [ObservableProperty] private string _mTextColor = string.Empty;
    [ObservableProperty] private string _attributeReferenceColor = string.Empty;
    [ObservableProperty] private string _dimensionColor = string.Empty;
    [ObservableProperty] private TranslationColorModeItem _selectedTranslationColorModeItem;

    /// <summary>
    /// The empty key stands for all domains and is the fallback when the saved domain is unknown.
    /// </summary>
    public ObservableCollection<DomainItem> DomainItems { get; } = new() {
        new("", "全部专业"),
        new("architecture", "建筑"),
        new("mep", "暖通给排水电气"),
        new("structure", "结构"),
        new("material", "材料")
    };

    /// <summary>
    /// The first item is the fallback whenever a saved or supplied mode does not match any key.
    /// </summary>
    public ObservableCollection<WritebackModeItem> WritebackModeItems { get; } = new() {
        new("clone_to_layer", "创建新图层"),
        new("replace_source", "原位替换"),
        new("bilingual_append", "双语追加")
    };

    public ObservableCollection<TranslationColorModeItem> TranslationColorModeItems { get; } = new() {
        new("preserve_source", "保留原文颜色"),
        new("translation_layer", "跟随译文图层")
    };

    // ── 术语与当前翻译服务 ──

    [ObservableProperty] private int _attachedGlossaryCount;
    /// <summary>
    /// Recomputed whenever the attached glossary count changes, both on load and when the drawer is
    /// saved.
    /// </summary>
    [ObservableProperty] private string _glossarySummaryText = "未加载术语表";
    [ObservableProperty] private bool _isTranslating;
    [ObservableProperty] private bool _isTranslationWaiting;
    /// <summary>
    /// Set to the number of session units in the translate scope, while progress updates report
    /// only the units actually sent.
    /// </summary>
    [ObservableProperty] private int _translationTotalUnits;
    [ObservableProperty] private int _translationCompletedUnits;
    [ObservableProperty] private string _translationProgressText = "";
    [ObservableProperty] private string _currentTranslatorDisplay = "";

    // ── 详情侧栏 ──

    [ObservableProperty] private bool _isDetailDrawerOpen = true;
    [ObservableProperty] private string _detailObjectType = "";
    [ObservableProperty] private string _detailHandle = "";
    [ObservableProperty] private string _detailLayer = "";
    [ObservableProperty] private string _detailSpace = "";
    [ObservableProperty] private string _detailCoordX = "";
    [ObservableProperty] private string _detailCoordY = "";
    [ObservableProperty] private string _detailCoordZ = "";
    [ObservableProperty] private string _detailFont = "";
    [ObservableProperty] private string _detailTextHeight = "";
    [ObservableProperty] private string _detailAlignment = "";
    [ObservableProperty] private string _detailStatus = "";
    [ObservableProperty] private string _detailConfidence = "";
    [ObservableProperty] private string _detailSource = "";
    [ObservableProperty] private string _detailBatchLabel = "";
    [ObservableProperty] private bool _detailHasDuplicates;
    /// <summary>
    /// PopulateDetail writes this backing field directly so that loading a row does not push the
    /// value back into that row.
    /// </summary>
    private string _detailSelectedDuplicateId;
    public ObservableCollection<string> DetailDuplicateIds { get; } = [];
    /// <summary>
    /// When the user picks another duplicate, the selected row switches to that member and the
    /// detail fields are refreshed to describe it. Picking null only updates the property.
    /// </summary>
    public string DetailSelectedDuplicateId {
        get => _detailSelectedDuplicateId;
        set {
            if (_detailSelectedDuplicateId == value) return;
            _detailSelectedDuplicateId = value;
            OnPropertyChanged();
            if (_selectedRow is not null && value is not null) {
                _selectedRow.SelectedDuplicateId = value;
                RefreshDetailProperties(_selectedRow);
            }
        }
    }
    /// <summary>
    /// Term hits for the selected row. Nothing in this class fills it.
    /// </summary>
    public ObservableCollection<WorkspaceEditorTermHit> TermHits { get; } = [];
    /// <summary>
    /// Rebuilt by PopulateDetail from the unit's QA findings. When there are none it holds a single
    /// OK item.
    /// </summary>
    public ObservableCollection<DetailQaItem> DetailQaItems { get; } = [];

    // ── 术语抽屉 ──

    [ObservableProperty] private bool _isGlossaryDrawerOpen;
    /// <summary>
    /// Raised with the new value on every change of IsGlossaryDrawerOpen, so the view can animate
    /// opening and closing.
    /// </summary>
    public event Action<bool> GlossaryDrawerAnimationRequested;
    public ObservableCollection<GlossaryDrawerItem> AttachedGlossaryItems { get; } = [];
    public ObservableCollection<GlossaryDrawerItem> LibraryGlossaryItems { get; } = [];
    public IRelayCommand<GlossaryDrawerItem> AddGlossaryCommand { get; }
    public IRelayCommand<GlossaryDrawerItem> RemoveGlossaryCommand { get; }

    // ── 全选（保持正确三态） ──

    private bool? _isAllSelected;
    /// <summary>
    /// A null from a three-state checkbox only updates the indicator. True or false is applied to
    /// every filtered row with _isApplyingSelectAll set, so each row's IsSelected change does not
    /// trigger a recount, and then the rows are counted once. For example, 1 of 3 selected shows
    /// null; setting true selects all 3 and SelectedCount becomes 3.
    /// </summary>
    public bool? IsAllSelected {
        get => _isAllSelected;
        set {
            if (!value.HasValue) { SetAllSelectedIndicator(null); return; }
            SetAllSelectedIndicator(value);
            if (_isApplyingSelectAll) return;
            try {
                _isApplyingSelectAll = true;
                foreach (var r in FilteredUnits) r.IsSelected = value.Value;
            } finally { _isApplyingSelectAll = false; }
            UpdateSelectedCount();
        }
    }
    /// <summary>
    /// Guards against re-entry while select-all is being applied and suppresses per-row recounts in
    /// OnRowPropertyChanged.
    /// </summary>
    private bool _isApplyingSelectAll;

    // ── 回写按钮 ──

    [ObservableProperty] private bool _isWritingBack;
    /// <summary>
    /// Summary of the last writeback run: success and failure counts, or a failure note.
    /// </summary>
    [ObservableProperty] private string _writebackStatusText = "";

    // ── 命令 ──

    public IAsyncRelayCommand TranslateCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand WritebackCommand { get; }
    public IRelayCommand SyncTranslationColorsCommand { get; }
    public IRelayCommand<TranslationUnitRow> LocateCommand { get; }
    public IRelayCommand<string> SetStatusFilterCommand { get; }
    public IRelayCommand GlossaryCommand { get; }
    public IRelayCommand CloseGlossaryDrawerCommand { get; }
    public IRelayCommand ClearSelectedTranslationsCommand { get; }
    /// <summary>
    /// Retry path after a failed load. It raises the loading flags again and reruns the whole
    /// LoadDataAsync sequence.
    /// </summary>
    [RelayCommand]
    private async Task ReloadData() {
        IsLoading = true;
        IsLoadFailed = false;
        await LoadDataAsync();
    }

    // 状态筛选标记
    public bool IsStatusAll => _statusFilter is null;
    public bool IsStatusExtracted => _statusFilter == TranslationUnitStatus.extracted;
    public bool IsStatusDraft => _statusFilter == TranslationUnitStatus.translated;
    public bool IsStatusWritten => _statusFilter == TranslationUnitStatus.written;
    public bool IsStatusFailed => _statusFilter == TranslationUnitStatus.failed;

    // 合并图层互斥
    public bool ShowBatchFilter => BatchFilterItems.Count > 2;
    public bool IsConsolidateLayerAvailable => SelectedWritebackModeItem?.Key == "clone_to_layer";

    // 翻译按钮文案
    public string TranslateButtonLabel => _batchFilter is null
        ? "▶ 翻译全部未翻项"
        : "🆕 翻译当前批次";

    // 已选条目文字
    public string SelectedCountText => $"已选择 {SelectedCount} 条";

    public int FilteredCount => FilteredUnits.Count;

    // 语言
    public string SourceLanguageLabel => SelectedSourceLanguage?.Label ?? "中文";
    public string TargetLanguageLabel => SelectedTargetLanguage?.Label ?? "英语";

    // ─── 构造 ───

    public WorkspaceViewModel(string projectId, string drawingId, string dwgFilePath) {
        _projectId = projectId;
        _drawingId = drawingId;
        _dwgFilePath = dwgFilePath;
        _projectStore = new ProjectStore();
        // Read before SyncConfigToToolbar runs, which falls back to these values when the task
        // config has no languages.
        _config = LoadTranslatorConfig();
        _taskConfig = LoadTaskConfig();
        _session = CreatePlaceholderSession(projectId, drawingId, dwgFilePath);

        IsLoading = true;
        LoadStatusText = "正在加载翻译会话...";

        // Commands bind directly to private methods. None of them has a CanExecute guard; the
        // async handlers check IsTranslating or IsWritingBack themselves.
        TranslateCommand = new AsyncRelayCommand(TranslateAsync);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        WritebackCommand = new AsyncRelayCommand(WritebackAsync);
        SyncTranslationColorsCommand = new RelayCommand(SyncTranslationColors);
        LocateCommand = new RelayCommand<TranslationUnitRow>(LocateUnit);
        SetStatusFilterCommand = new RelayCommand<string>(SetStatusFilter);
        GlossaryCommand = new RelayCommand(OpenGlossaryDrawer);
        CloseGlossaryDrawerCommand = new RelayCommand(() => IsGlossaryDrawerOpen = false);
        ClearSelectedTranslationsCommand = new RelayCommand(ClearSelectedTranslations);
        AddGlossaryCommand = new RelayCommand<GlossaryDrawerItem>(AddGlossaryToDrawing);
        RemoveGlossaryCommand = new RelayCommand<GlossaryDrawerItem>(RemoveGlossaryFromDrawing);
    }

    // ─── 数据加载 ───

    public async Task LoadDataAsync() {
        var loadPhase = "start";
        Log.Information(
            "Workspace load started: ProjectId={ProjectId}, DrawingId={DrawingId}, DwgFilePath={DwgFilePath}",
            _projectId,
            _drawingId,
            _dwgFilePath);
        try {
            loadPhase = "load session";
            LoadStatusText = "正在加载翻译会话...";
            // TryLoadSession returns null both when the file is missing and when reading fails,
            // and either case shows the same not-found message.
            var session = await Task.Run(() => TryLoadSession());
            if (session is null) {
                LoadStatusText = "加载失败：找不到翻译会话文件";
                IsLoadFailed = true;
                return;
            }

            _session = session;
            Log.Debug(
                "Workspace session loaded: DrawingId={DrawingId}, UnitCount={UnitCount}, TargetLanguage={TargetLanguage}",
                _drawingId,
                _session.Units.Count,
                _session.TargetLanguage);

            loadPhase = "build filters and rows";
            LoadStatusText = "正在构建数据表...";
            // BuildBatchFilter must run before RebuildRows so rows are filtered by the default
            // batch. SyncConfigToToolbar sets SelectedTargetLanguage, which the prefill needs; its
            // change callback returns early because IsLoading is still true.
            BuildBatchFilter();
            BuildGlossaryRefs();
            SyncConfigToToolbar();
            RebuildRows();

            loadPhase = "read CAD metadata";
            LoadStatusText = "正在匹配已有译文...";
            // The prefill replaces _session.Units, so the rows built just before are rebuilt to
            // show the recovered translations.
            PreFillFromDwgXrecords();
            RebuildRows();

            IsLoading = false;
            Log.Information(
                "Workspace load completed: DrawingId={DrawingId}, UnitCount={UnitCount}",
                _drawingId,
                _session.Units.Count);
        } catch (Exception ex) {
            Log.Error(ex,
                "Failed to load workspace data at phase {LoadPhase}: ProjectId={ProjectId}, DrawingId={DrawingId}",
                loadPhase,
                _projectId,
                _drawingId);
            LoadStatusText = "加载失败：" + ex.Message;
            IsLoadFailed = true;
        }
    }

    /// <summary>
    /// Builds an empty session from the path alone, with a timestamped id, no units and "en" as
    /// target. A blank file name falls back to a fixed "unsaved drawing" label.
    /// </summary>
    private static TranslationSession CreatePlaceholderSession(string projectId, string drawingId, string dwgFilePath) {
        var fileName = IOPath.GetFileName(dwgFilePath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "未保存的图纸";
        return new TranslationSession(
            SessionId: $"ws_placeholder_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
            Drawing: new DrawingSnapshot(fileName, CadDrawingIdentity.ComputePathHash(dwgFilePath), "autocad", "Model"),
            Units: Array.Empty<TranslationUnit>(),
            ExtractedAt: DateTimeOffset.UtcNow)
        {
            ProjectId = projectId,
            DrawingId = drawingId,
            DwgFilePath = dwgFilePath,
            TargetLanguage = "en"
        };
    }

    /// <summary>
    /// The translator config lives at Documents\Pelrenor\pelrenor.p1.json. How a missing or invalid
    /// file is handled is left to TranslatorConfig.LoadFromP1Config.
    /// </summary>
    private static TranslatorConfig LoadTranslatorConfig() {
        var configPath = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Pelrenor", "pelrenor.p1.json");

        return TranslatorConfig.LoadFromP1Config(configPath);
    }

    /// <summary>
    /// Any store failure falls back to TaskConfig.CreateDefault. That default is not written back
    /// here; it is saved only when SaveTaskConfig runs later.
    /// </summary>
    private TaskConfig LoadTaskConfig() {
        try {
            return _projectStore.GetOrCreateTaskConfig(
                _projectId, _drawingId);
        } catch (Exception ex) {
            Log.Warning(ex, "Unable to load project task config; using unsaved project defaults");
            return TaskConfig.CreateDefault(_drawingId);
        }
    }

    /// <summary>
    /// A missing session file is logged as a warning and any other failure as an error. Both return
    /// null, so the caller shows one message for either case.
    /// </summary>
    private TranslationSession TryLoadSession() {
        try {
            return _projectStore.LoadSession(_projectId, _drawingId);
        } catch (FileNotFoundException) {
            Log.Warning(
                "Session file not found for project={ProjectId}, drawing={DrawingId}",
                _projectId,
                _drawingId);
            return null;
        } catch (Exception ex) {
            Log.Error(ex,
                "Failed to load session for project={ProjectId}, drawing={DrawingId}",
                _projectId,
                _drawingId);
            return null;
        }
    }

    /// <summary>
    /// 尝试从 DWG Xrecord 中预填已有译文。
    /// 避免用户不必要地重译已经回写过的条目。
    /// </summary>
    private void PreFillFromDwgXrecords() {
        try {
            // Xrecord translations are stored per language, so without a selected target code
            // there is nothing to look up.
            var targetLanguage = SelectedTargetLanguage?.Code;
            if (string.IsNullOrWhiteSpace(targetLanguage))
                return;

            var doc = AutoCadApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            var existing = AutoCadTextExtractor.ReadExistingTranslations(doc, targetLanguage);
            if (existing.Count == 0) return;

            // filled is incremented inside the Select lambda. ToArray forces the enumeration
            // before the count is logged, so the number is complete.
            var filled = 0;
            _session = _session with {
                Units = _session.Units.Select(u => {
                    // A unit is filled only when its own target is blank and the Xrecord for its
                    // handle carries a non-blank target, so manual or fresh translations are never
                    // overwritten.
                    var handle = u.SourceEntity.ObjectHandle;
                    if (!string.IsNullOrWhiteSpace(u.TargetText)) return u;
                    if (!existing.TryGetValue(handle, out var trackedTranslation)) return u;
                    if (string.IsNullOrWhiteSpace(trackedTranslation.TargetText)) return u;

                    filled++;
                    // Resumed units are marked written with source "xrecord" and keep the stored
                    // fingerprint. If TranslationResultSafety.HasStaleTarget flags the result, the
                    // status drops to translated instead.
                    var resumed = u with {
                        TargetText = trackedTranslation.TargetText,
                        Status = TranslationUnitStatus.written,
                        TranslationSource = "xrecord",
                        TargetSourceFingerprint = trackedTranslation.TargetSourceFingerprint
                    };
                    return TranslationResultSafety.HasStaleTarget(resumed)
                        ? resumed with { Status = TranslationUnitStatus.translated }
                        : resumed;
                }).ToArray(),
            };

            if (filled > 0)
                Log.Information("Pre-filled {Count} translations from DWG Xrecords (lang={Lang})", filled, targetLanguage);
        } catch (Exception ex) {
            Log.Warning(ex, "Failed to pre-fill translations from DWG Xrecords");
        }
    }

    // ─── 构建 ───

    private ProjectManifest PersistSession() {
        return _projectStore.RegisterSession(_projectId, _drawingId, _session, bindActiveDwg: true);
    }

    public string DwgFileName => _session.Drawing.FileName;
    internal string SessionDrawingIdForDiagnostics => _drawingId;
    internal int UnitCountForDiagnostics => _session.Units.Count;

    // ─── 事件处理 ───

    private void OnRowPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (!_isApplyingSelectAll && sender is TranslationUnitRow && e.PropertyName == nameof(TranslationUnitRow.IsSelected))
            UpdateSelectedCount();
    }

    /// <summary>
    /// Applies three filters in turn: batch scope, status, then search text. A row passes the batch
    /// filter if any unit id in its duplicate group is in the scope, so a group with members in two
    /// batches appears under both. Status is taken from the row's Unit. Search is a
    /// case-insensitive substring match on source or target; a null text counts as no match (-1).
    /// For example, "door" matches "Door frame".
    /// </summary>
    private void ApplyFilter() {
        var filtered = _allRows.AsEnumerable();

        if (_batchFilter is not null) {
            var scopeSet = new HashSet<string>(
                ExtractionBatchScope.Select(_session, _batchFilter)
                    .Select(unit => unit.UnitId),
                StringComparer.Ordinal);
            filtered = filtered.Where(row => row.DuplicateIds.Any(scopeSet.Contains));
        }

        if (_statusFilter is not null)
            filtered = filtered.Where(r => r.Unit.Status == _statusFilter.Value);

        if (!string.IsNullOrWhiteSpace(_searchText))
            filtered = filtered.Where(r =>
                (r.SourceText?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                (r.Target?.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0);

        // The filtered rows are new objects for the view, so the selection counter and the
        // tri-state indicator are recomputed from them.
        FilteredUnits = new ObservableCollection<TranslationUnitRow>(filtered);
        OnPropertyChanged(nameof(FilteredCount));
        UpdateSelectedCount();
    }

    /// <summary>
    /// Counts units, not grouped rows, within the current batch scope. For example, a scope of 5
    /// units with statuses extracted, translated, reviewed, written, failed gives 1, 2, 1, 1 and a
    /// total of 5.
    /// </summary>
    private void UpdateCounts() {
        var scoped = ExtractionBatchScope.Select(_session, _batchFilter).ToList();
        ExtractedCount = scoped.Count(u => u.Status == TranslationUnitStatus.extracted);
        TranslatedCount = scoped.Count(u => u.Status is TranslationUnitStatus.translated
            or TranslationUnitStatus.reviewed);
        WrittenCount = scoped.Count(u => u.Status == TranslationUnitStatus.written);
        FailedCount = scoped.Count(u => u.Status == TranslationUnitStatus.failed);
        TotalUnits = scoped.Count;
    }

    /// <summary>
    /// The indicator is false for an empty list, true when every filtered row is selected, false
    /// when none is, and null otherwise. For example, 2 of 5 selected gives SelectedCount 2 and a
    /// null indicator.
    /// </summary>
    private void UpdateSelectedCount() {
        SelectedCount = FilteredUnits.Count(r => r.IsSelected);
        var allSelected = FilteredUnits.Count != 0
            ? FilteredUnits.All(r => r.IsSelected) ? (bool?)true
            : FilteredUnits.All(r => !r.IsSelected) ? (bool?)false : null
            : (bool?)false;
        SetAllSelectedIndicator(allSelected);
    }

    /// <summary>
    /// Updates the indicator without going through the IsAllSelected setter, so recounting never
    /// changes any row's selection.
    /// </summary>
    private void SetAllSelectedIndicator(bool? value) {
        if (_isAllSelected == value) return;
        _isAllSelected = value;
        OnPropertyChanged(nameof(IsAllSelected));
    }

    /// <summary>
    /// A null or empty key clears the filter. A key that is not a status name leaves the previous
    /// filter in place but still renotifies and refilters. Enum.TryParse is case-sensitive here, so
    /// keys must match the enum names exactly.
    /// </summary>
    private void SetStatusFilter(string s) {
        if (string.IsNullOrEmpty(s)) _statusFilter = null;
        else if (Enum.TryParse<TranslationUnitStatus>(s, out var v)) _statusFilter = v;

        OnPropertyChanged(nameof(IsStatusAll));
        OnPropertyChanged(nameof(IsStatusExtracted));
        OnPropertyChanged(nameof(IsStatusDraft));
        OnPropertyChanged(nameof(IsStatusWritten));
        OnPropertyChanged(nameof(IsStatusFailed));
        ApplyFilter();
    }

    /// <summary>
    /// Null rows from the command parameter are ignored.
    /// </summary>
    private void LocateUnit(TranslationUnitRow row) {
        if (row is null) return;
        LocateUnitCore(row);
    }

    /// <summary>
    /// 把同组所有对象的范围合并成一次视口缩放。
    /// </summary>
    private void LocateUnitCore(TranslationUnitRow row) {
        if (row is null) return;
        try {
            var doc = AutoCadApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            // A grouped row carries the handles of every duplicate, so the zoom frames all
            // occurrences of the text at once.
            var handles = row.ObjectHandles;
            if (handles.Count == 0) return;

            var db = doc.Database;

            // Phase 1: 打开所有对象，保存 ObjectId
            var ids = new List<ObjectId>();

            using (var tr = db.TransactionManager.StartTransaction()) {
                foreach (var h in handles) {
                    try {
                        // Handles are stored as hex strings. Any handle that fails to parse, is
                        // unknown to the database or is not an entity is skipped without a
                        // message.
                        var handle = new Handle(long.Parse(h, System.Globalization.NumberStyles.HexNumber));
                        if (!db.TryGetObjectId(handle, out var id)) continue;
                        if (!id.IsValid || id.IsNull) continue;
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity) continue;
                        ids.Add(id);
                    } catch { /* skip invalid handles */ }
                }
                tr.Commit();
            }

            // If no handle resolves to an entity, the view is left unchanged.
            if (ids.Count == 0) return;

            // Phase 2: 计算合并 Extents3d（组成员可能跨越多个空间）
            using (var tr = db.TransactionManager.StartTransaction()) {
                bool initialized = false;
                // The first entity's extents seed the box and the rest are merged into it. An
                // exception from any entity's extents ends the whole locate in the outer catch.
                Extents3d combined = default;
                foreach (var id in ids) {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                    if (!initialized) { combined = ent.GeometricExtents; initialized = true; }
                    else combined.AddExtents(ent.GeometricExtents);
                }
                tr.Commit();

                if (initialized) {
                    // Phase 3: 对合并范围执行 ZOOM W（±30%），保证视角包含所有成员
                    var margin = Math.Max(
                        combined.MaxPoint.X - combined.MinPoint.X,
                        combined.MaxPoint.Y - combined.MinPoint.Y) * 0.3;
                    // The margin is 30% of the larger side. For extents (0,0)-(100,40) the margin
                    // is 30 and the window is (-30,-30)-(130,70). The command is queued on the
                    // AutoCAD command line, so it runs after this method returns; invariant
                    // formatting keeps the decimal point a dot.
                    doc.SendStringToExecute(
                        FormattableString.Invariant($"_.ZOOM _W {combined.MinPoint.X - margin:F1},{combined.MinPoint.Y - margin:F1} {combined.MaxPoint.X + margin:F1},{combined.MaxPoint.Y + margin:F1} "),
                        true, false, false);
                }
            }
        } catch (Exception ex) {
            Log.Warning(ex, "Locate failed");
        }
    }

    /// <summary>
    /// Both lists are cleared first, so deselecting leaves an empty panel. The duplicate id is
    /// written to the backing field so the DetailSelectedDuplicateId setter does not write it back
    /// into the row.
    /// </summary>
    private void PopulateDetail(TranslationUnitRow row) {
        DetailQaItems.Clear();
        DetailDuplicateIds.Clear();
        if (row is null) return;

        foreach (var id in row.DuplicateIds) DetailDuplicateIds.Add(id);
        _detailSelectedDuplicateId = row.SelectedDuplicateId;
        OnPropertyChanged(nameof(DetailSelectedDuplicateId));

        foreach (var f in row.Unit.QaFindings) {
            // Severity is compared case-insensitively. blocker and high share the red "严重" label,
            // medium maps to orange "警告", and anything else becomes blue "提示".
            var (label, color) = f.Severity.ToLowerInvariant() switch {
                "blocker" => ("严重", "#EF4444"),
                "high" => ("严重", "#EF4444"),
                "medium" => ("警告", "#F97316"),
                _ => ("提示", "#3B82F6")
            };
            DetailQaItems.Add(new DetailQaItem(label, f.Code, f.Message, color));
        }
        // A unit with no findings still shows one green OK line, so the QA list is never empty for
        // a selected row.
        if (row.Unit.QaFindings.Count == 0)
            DetailQaItems.Add(new DetailQaItem("OK", "OK-000", "未检测到错误。", "#22C55E"));

        RefreshDetailProperties(row);
    }

    /// <summary>
    /// Copies the row's display properties into the detail fields. Both callers pass a non-null
    /// row.
    /// </summary>
    private void RefreshDetailProperties(TranslationUnitRow row) {
        DetailObjectType = row.ObjectType;
        DetailHandle = row.Handle;
        DetailLayer = row.LayerName;
        DetailSpace = row.Space;
        DetailCoordX = row.CoordX;
        DetailCoordY = row.CoordY;
        DetailCoordZ = row.CoordZ;
        DetailFont = row.Font;
        DetailTextHeight = row.TextHeight;
        DetailAlignment = row.Alignment;
        DetailStatus = row.StatusLabel;
        DetailConfidence = row.ConfidencePercent;
        DetailSource = row.SourceLabel;
        DetailBatchLabel = row.BatchLabel;
        DetailHasDuplicates = row.HasDuplicates;
    }

    // ─── 翻译 ───

    private async Task TranslateAsync() {
        if (IsTranslating) return;

        var scoped = ExtractionBatchScope.Select(_session, _batchFilter).ToArray();
        // A selected batch with no recoverable members produces an empty scope. The run is refused
        // rather than silently translating nothing or everything.
        if (_batchFilter is not null && scoped.Length == 0) {
            MessageBox.Show("该历史批次缺少可恢复的成员范围，请选择“全部批次”。", "批次范围不可用");
            return;
        }
        var untranslated = scoped.Where(TranslationResultSafety.NeedsAutomaticTranslation)
            .Select(TranslationResultSafety.ResetSyntheticMock).ToArray();
        if (untranslated.Length == 0) { MessageBox.Show("范围内所有条目已有译文，无需翻译。", "提示"); return; }

        var scopeSet = new HashSet<string>(scoped.Select(u => u.UnitId));
        IsTranslating = true;
        TranslationProgressText = "准备翻译...";
        TranslationTotalUnits = _session.Units.Count(u => scopeSet.Contains(u.UnitId));
        TranslationCompletedUnits = 0;

        _translateCts = new CancellationTokenSource();
        try {
            var knowledgeBase = LoadKnowledgeBase();
            // The service sees a session containing only the untranslated units, with the
            // currently selected target language and the attached glossaries.
            var scopedSession = new TranslationSession(
                _session.SessionId, _session.Drawing,
                untranslated.ToArray(), _session.ExtractedAt) {
                TargetLanguage = SelectedTargetLanguage?.Code ?? "en",
                GlossaryRefs = _glossaryRefs
            };
            var options = new TranslationOptions(
                SelectedSourceLanguage?.Code ?? "zh",
                SelectedTargetLanguage?.Code ?? "en");

            // The callback forwards each update to the WPF dispatcher, so bound properties change
            // on the UI thread. If there is no current Application, updates are dropped.
            var progress = new Progress<TranslationProgress>(p => {
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => {
                    TranslationCompletedUnits = p.TranslatedUnits;
                    TranslationProgressText = p.Status switch {
                        "completed" => "翻译完成",
                        "translating" => $"翻译中... {p.TranslatedUnits}/{untranslated.Length}",
                        _ => p.Status
                    };
                });
            });
            // 翻译服务是插件会话资源，而非单次翻译配置；它必须继续跨翻译运行存活，
            // 这样进度等待期间“清空所选译文”等并发操作不会杀死翻译子进程。
            var agentClient = _agentWorkflowClient ??= AgentWorkflowProcessClientPool.Get(
                AgentWorkflowProcessClient.ResolveDefaultExecutablePath(AppContext.BaseDirectory));
            // A new workflow service is created per run, while the underlying agent client stays
            // shared.
            var service = new TranslationWorkflowService(agentClient);
            var result = await service.TranslateAsync(
                scopedSession, knowledgeBase, options, progress, _translateCts.Token);

            // 只替换本次范围内、且出现在结果中的单元
            var resultMap = result.Units.ToDictionary(u => u.UnitId);
            // Units that are outside the scope or missing from the result keep their previous
            // values, so a partial result never erases other batches.
            _session = _session with {
                Units = _session.Units.Select(u =>
                    scopeSet.Contains(u.UnitId) && resultMap.TryGetValue(u.UnitId, out var r) ? r : u).ToArray(),
            };

            // BuildBatchFilter re-reads the batches and resets the selection and _batchFilter to
            // the default batch before the rows are rebuilt.
            BuildBatchFilter();
            RebuildRows();
            OnPropertyChanged(nameof(TranslateButtonLabel));
            TranslationProgressText = "翻译完成";

            // Failed units are reported with the first finding whose code starts with
            // "translator.", if any, as the reason. The successful units have already been merged
            // above.
            var failed = result.Units.Count(u => u.Status == TranslationUnitStatus.failed);
            if (failed > 0) {
                var firstFailure = result.Units
                    .Where(u => u.Status == TranslationUnitStatus.failed)
                    .SelectMany(u => u.QaFindings)
                    .FirstOrDefault(finding => finding.Code.StartsWith("translator.", StringComparison.OrdinalIgnoreCase))?.Message;
                MessageBox.Show(
                    $"翻译部分完成：{result.Units.Count - failed} 条成功，{failed} 条失败。"
                    + (string.IsNullOrWhiteSpace(firstFailure) ? "" : $"\n\n原因：{firstFailure}")
                    + "\n\n失败项未生成模拟译文，可在修复网络或配置后重试。",
                    "翻译服务不可用",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        } catch (OperationCanceledException) {
            TranslationProgressText = "已取消";
        } catch (Exception ex) {
            Log.Error(ex, "Translate failed");
            PluginTelemetry.CaptureException(ex, Pelrenor.Telemetry.TelemetryOperation.Translate, Pelrenor.Telemetry.TelemetryFailureCode.ProviderFailed);
            MessageBox.Show($"翻译失败：{ex.Message}", "错误");
        } finally {
            IsTranslating = false;
            _translateCts?.Dispose();
            _translateCts = null;
        }
    }

    /// <summary>
    /// Merges the entries of every attached CSV in attachment order. Missing files and files that
    /// fail to load are skipped. Translation and correction memories are always empty here, and
    /// having no entries at all yields TranslationKnowledgeBase.Empty.
    /// </summary>
    private TranslationKnowledgeBase LoadKnowledgeBase() {
        try {
            if (_glossaryRefs.Length == 0) return TranslationKnowledgeBase.Empty;

            var allEntries = new List<GlossaryEntry>();
            foreach (var refPath in _glossaryRefs) {
                if (!System.IO.File.Exists(refPath)) continue;
                try {
                    var csvContent = CsvGlossaryLoader.ReadAllTextWithEncodingFallback(refPath);
                    var glossary = CsvGlossaryLoader.Load(csvContent);
                    allEntries.AddRange(glossary.Entries);
                } catch { /* 单文件加载失败不影响其他 */ }
            }

            return allEntries.Count > 0
                ? new TranslationKnowledgeBase(new Glossary(allEntries), TranslationMemory.Empty, CorrectionMemory.Empty)
                : TranslationKnowledgeBase.Empty;
        } catch { return TranslationKnowledgeBase.Empty; }
    }

    // ─── 保存与回写 ───

    private async Task SaveAsync() {
        try {
            foreach (var r in _allRows) if (r.HasChanged) CommitTargetEdit(r);
            _session = _session with { GlossaryRefs = _glossaryRefs };
            await Task.Run(PersistSession);
            Log.Information("Saved: {ProjectId}/{DrawingId}", _projectId, _drawingId);
        } catch (Exception ex) {
            Log.Error(ex, "Save failed");
            PluginTelemetry.CaptureException(ex, Pelrenor.Telemetry.TelemetryOperation.Save, Pelrenor.Telemetry.TelemetryFailureCode.IoFailed);
            MessageBox.Show("保存失败：" + ex.Message, "错误");
        }
    }

    /// <summary>
    /// Units are matched by object handle (case-insensitive), not by unit id, so every unit behind
    /// the row's handles receives the same text. A blank edit resets those units to extracted with
    /// no source, confidence or fingerprint. For example, a row over handles 1A and 2B edited to
    /// "Door" makes both units translated with source "manual", passed through MarkTargetCurrent.
    /// </summary>
    private void CommitTargetEdit(TranslationUnitRow row) {
        var handles = new HashSet<string>(row.ObjectHandles, StringComparer.OrdinalIgnoreCase);
        var targetText = row.Target ?? string.Empty;
        _session = _session with {
            Units = _session.Units.Select(unit => {
                if (!row.HasChanged || !handles.Contains(unit.SourceEntity.ObjectHandle)) return unit;
                if (string.IsNullOrWhiteSpace(targetText)) {
                    return unit with {
                        TargetText = string.Empty,
                        Status = TranslationUnitStatus.extracted,
                        TranslationSource = string.Empty,
                        Confidence = null,
                        TargetSourceFingerprint = string.Empty
                    };
                }

                return TranslationResultSafety.MarkTargetCurrent(unit with {
                    TargetText = targetText,
                    Status = TranslationUnitStatus.translated,
                    TranslationSource = "manual",
                    Confidence = null
                });
            }).ToArray()
        };
    }

    /// <summary>
    /// Exposes the commit for callers outside the class; it is the same per-row update that
    /// SaveAsync applies to every changed row.
    /// </summary>
    public void CommitTargetEditForRow(TranslationUnitRow row) => CommitTargetEdit(row);

    /// <summary>
    /// Runs in this order: scope check, eligibility check, backup confirmation (null means
    /// cancelled), active document, then plan, payload, execution in the document, session update
    /// from the per-entity results, persistence and row rebuild. Execution stays on the calling
    /// thread because it works on the AutoCAD document; only persistence is moved to a worker
    /// thread.
    /// </summary>
    private async Task WritebackAsync() {
        if (IsWritingBack) return;

        var scoped = ExtractionBatchScope.Select(_session, _batchFilter).ToArray();
        if (_batchFilter is not null && scoped.Length == 0) {
            MessageBox.Show("该历史批次缺少可恢复的成员范围，请选择“全部批次”。", "批次范围不可用");
            return;
        }
        // Nothing is written if no unit in scope passes
        // TranslationResultSafety.IsWritebackEligible, so no backup prompt appears in that case.
        if (scoped.Where(TranslationResultSafety.IsWritebackEligible).ToArray().Length == 0) { MessageBox.Show("没有可回写的译文。", "回写"); return; }

        var backupPath = EnsureBackup();
        if (backupPath is null) return;

        var doc = AutoCadApp.DocumentManager.MdiActiveDocument;
        if (doc is null) { MessageBox.Show("没有打开的图纸。", "错误"); return; }

        IsWritingBack = true;
        WritebackStatusText = "正在回写...";
        var successCount = 0;
        var failedCount = 0;

        try {
            var targetLang = SelectedTargetLanguage?.Code ?? "en";
            // The builder receives the whole scoped unit set and decides which units produce
            // writes. Overrides come from the saved _taskConfig, so values typed but not yet saved
            // do not take part.
            var scopedSession = _session with { Units = scoped };
            var writebackMode = SelectedWritebackModeItem?.Key ?? "clone_to_layer";
            var consolidateLayer = IsConsolidateLayer;
            var plan = new WritebackPlanBuilder().Build(scopedSession, targetLang, writebackMode, consolidateLayer,
                translationColorMode: SelectedTranslationColorModeItem?.Key ?? "preserve_source",
                layerSettings: _taskConfig?.AdvancedWritebackEnabled == true ? _taskConfig.WritebackLayers : null,
                styleSettings: _taskConfig?.AdvancedWritebackEnabled == true ? _taskConfig.WritebackStyles : null);

            var payload = WritebackPayloadBuilder.Build(plan);
            var executor = new AutoCadWritebackExecutor();
            var result = executor.Execute(doc, payload);

            successCount = result.Written;
            failedCount = result.Failed;

            // 回写后更新 session 状态
            _session = WritebackSessionUpdater.Apply(_session, result.Results);
            await Task.Run(PersistSession);

            RebuildRows();

            WritebackStatusText = $"回写完成: {successCount} 成功, {failedCount} 失败";
            MessageBox.Show(
                $"回写完成。\n成功: {successCount}\n失败: {failedCount}\n\n备份: {backupPath}",
                "回写完成");
        } catch (Exception ex) {
            Log.Error(ex, "Writeback failed");
            PluginTelemetry.CaptureException(ex, Pelrenor.Telemetry.TelemetryOperation.Writeback, Pelrenor.Telemetry.TelemetryFailureCode.TransactionFailed);
            WritebackStatusText = "回写失败";
            MessageBox.Show("回写失败：" + ex.Message, "错误");
        } finally {
            IsWritingBack = false;
        }
    }

    /// <summary>
    /// Returns null to abort, otherwise the path reported in the summary. Backups go to
    /// Documents\Pelrenor\backups\&lt;project name&gt;, with "unknown" when the manifest cannot
    /// supply a usable name. _initial is created only once, before the first writeback; _last is
    /// overwritten every time. Choosing No skips copying but still returns the _last path.
    /// </summary>
    private string EnsureBackup() {
        var backupDirName = "unknown";
        try {
            var manifest = _projectStore.LoadManifest(_projectId);
            if (manifest?.ProjectName is { Length: > 0 } name)
                backupDirName = SanitizeDirName(name);
        } catch { }

        var backupRoot = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Pelrenor", "backups", backupDirName);
        Directory.CreateDirectory(backupRoot);

        var baseName = IOPath.GetFileNameWithoutExtension(_dwgFilePath);
        var initialBackup = IOPath.Combine(backupRoot, baseName + "_initial.dwg");
        var latestBackup = IOPath.Combine(backupRoot, baseName + "_last.dwg");

        var msg = $"回写将直接修改当前图纸。\n\n备份位置：{backupRoot}\n" +
                  $"  · 初始备份（首次回写前）：{baseName}_initial.dwg\n" +
                  $"  · 最近备份（每次回写前）：{baseName}_last.dwg\n\n是否创建备份并继续？";

        var result = MessageBox.Show(msg, "回写确认", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Cancel) return null;
        if (result == MessageBoxResult.No) return latestBackup;

        // File.Copy reads the DWG on disk, so a backup reflects the last saved state of the
        // drawing, not unsaved edits in the open document.
        try {
            if (!System.IO.File.Exists(initialBackup))
                CopyDwgSafe(_dwgFilePath, initialBackup!);
            CopyDwgSafe(_dwgFilePath, latestBackup);
            return latestBackup;
        } catch (Exception ex) {
            Log.Warning(ex, "Backup failed");
            // After a failed copy the user may still continue. No aborts with null; Yes returns
            // the _last path even though that copy did not complete.
            return MessageBox.Show(
                $"备份失败：{ex.Message}\n\n仍要继续？", "警告",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No ? null : latestBackup;
        }
    }

    /// <summary>
    /// File.Copy without overwrite throws if the target exists, so an existing backup is deleted
    /// first, after clearing its read-only flag so the delete succeeds.
    /// </summary>
    private static void CopyDwgSafe(string srcPath, string dstPath) {
        if (System.IO.File.Exists(dstPath)) {
            var attrs = System.IO.File.GetAttributes(dstPath);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                System.IO.File.SetAttributes(dstPath, attrs & ~FileAttributes.ReadOnly);
            System.IO.File.Delete(dstPath);
        }
        System.IO.File.Copy(srcPath, dstPath);
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and trims. For example,
    /// "A/B" becomes "A_B", and a name that ends up blank becomes "unknown".
    /// </summary>
    private static string SanitizeDirName(string name) {
        var invalid = IOPath.GetInvalidFileNameChars();
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "unknown" : sanitized;
    }

    // ─── 术语抽屉 ───

    private void OpenGlossaryDrawer() {
        if (_allGlossaryFiles.Count == 0) {
            MessageBox.Show("没有可用的术语表文件。\n\n请将 CSV 术语表放入 文档\\Pelrenor\\glossaries\\", "术语表");
            return;
        }
        var activeSet = new HashSet<string>(_glossaryRefs, StringComparer.OrdinalIgnoreCase);
        AttachedGlossaryItems.Clear();
        LibraryGlossaryItems.Clear();
        foreach (var info in _allGlossaryFiles) {
            var item = new GlossaryDrawerItem {
                FilePath = info.FilePath,
                DisplayName = info.DisplayName,
                FileName = IOPath.GetFileName(info.FilePath),
                TermCount = info.TermCount,
                IsGlobal = _cachedGlobalGlossaryPaths.Contains(info.FilePath)
            };
            if (activeSet.Contains(info.FilePath)) AttachedGlossaryItems.Add(item);
            else LibraryGlossaryItems.Add(item);
        }
        IsGlossaryDrawerOpen = true;
    }

    /// <summary>
    /// Moving items between lists is only a draft. _glossaryRefs changes only in
    /// SaveGlossaryDrawer, and cancelling discards the moves because the next open rebuilds the
    /// lists.
    /// </summary>
    private void AddGlossaryToDrawing(GlossaryDrawerItem item) {
        if (item is null) return;
        LibraryGlossaryItems.Remove(item);
        AttachedGlossaryItems.Add(item);
    }

    private void RemoveGlossaryFromDrawing(GlossaryDrawerItem item) {
        if (item is null) return;
        AttachedGlossaryItems.Remove(item);
        LibraryGlossaryItems.Add(item);
    }

    /// <summary>
    /// Attached paths become _glossaryRefs in drawer order, and each file's IsSelected flag is
    /// updated to match. The refs reach disk only on the next SaveAsync.
    /// </summary>
    public void SaveGlossaryDrawer() {
        _glossaryRefs = [.. AttachedGlossaryItems.Select(a => a.FilePath)];
        foreach (var info in _allGlossaryFiles)
            info.IsSelected = _glossaryRefs.Contains(info.FilePath, StringComparer.OrdinalIgnoreCase);
        AttachedGlossaryCount = _glossaryRefs.Length;
        GlossarySummaryText = AttachedGlossaryCount == 0 ? "未加载术语表" : $"已加载 {AttachedGlossaryCount} 个术语表";
        IsGlossaryDrawerOpen = false;
    }

    public void CancelGlossaryDrawer() => IsGlossaryDrawerOpen = false;

    // ─── 清空 ───

    private void ClearSelectedTranslations() {
        var selectedIds = new HashSet<string>(
            FilteredUnits.Where(r => r.IsSelected).SelectMany(r => r.HasDuplicates ? r.DuplicateIds : [r.Unit.UnitId]));

        if (selectedIds.Count == 0) {
            MessageBox.Show("请先勾选需要清空译文的条目。", "提示");
            return;
        }

        var count = _session.Units.Count(u => selectedIds.Contains(u.UnitId) && !string.IsNullOrWhiteSpace(u.TargetText));
        if (count == 0) { MessageBox.Show("所选条目均无译文，无需清空。", "提示"); return; }

        if (MessageBox.Show($"确定要清空所选 {selectedIds.Count} 条中的 {count} 条译文吗？\n\n" +
                $"状态将恢复为「待翻译」，此操作不可撤销。",
                "清空所选译文", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        _session = _session with {
            Units = _session.Units.Select(u => {
                if (!selectedIds.Contains(u.UnitId) || string.IsNullOrWhiteSpace(u.TargetText))
                    return u;
                return u with {
                    TargetText = "",
                    TranslationSource = "",
                    Status = TranslationUnitStatus.extracted,
                    Confidence = null,
                    TargetSourceFingerprint = ""
                };
            }).ToArray()
        };
        RebuildRows();
    }

    // ─── 配置序列化 ───

    private void SaveTaskConfig() {
        try {
            _writebackLayerSettings = new WritebackLayerSettings {
                DbText = DbTextLayer.Trim(), MText = MTextLayer.Trim(),
                AttributeReference = AttributeReferenceLayer.Trim(), Dimension = DimensionLayer.Trim()
            };
            _writebackStyleSettings = new WritebackStyleSettings {
                DbText = BuildStyle(DbTextFont, DbTextHeight, DbTextWidthFactor, DbTextColor),
                MText = BuildStyle(MTextFont, MTextHeight, MTextWidthFactor, MTextColor),
                AttributeReference = BuildStyle(AttributeReferenceFont, AttributeReferenceHeight, AttributeReferenceWidthFactor, AttributeReferenceColor),
                Dimension = BuildStyle(DimensionFont, DimensionHeight, DimensionWidthFactor, DimensionColor)
            };
            var config = (_taskConfig ?? TaskConfig.CreateDefault(_drawingId)) with {
                SourceLanguage = SelectedSourceLanguage?.Code ?? string.Empty,
                TargetLanguage = SelectedTargetLanguage?.Code ?? string.Empty,
                Domain = SelectedDomainItem?.Key ?? string.Empty,
                WritebackMode = SelectedWritebackModeItem?.Key ?? "clone_to_layer",
                ConsolidateLayer = IsConsolidateLayer,
                TranslationColorMode = SelectedTranslationColorModeItem?.Key ?? "preserve_source",
                AdvancedWritebackEnabled = AdvancedWritebackEnabled,
                WritebackLayers = _writebackLayerSettings,
                WritebackStyles = _writebackStyleSettings
            };
            _projectStore.SaveTaskConfig(_projectId, _drawingId, config);
            _taskConfig = config;
        } catch (Exception ex) { Log.Warning(ex, "Save task config failed"); }
    }

    /// <summary>
    /// Applies the settings editor's state under the sync flag, so the many property callbacks do
    /// not each save, then saves once at the end. Consolidation is forced off for any mode other
    /// than clone_to_layer, and unknown mode or colour keys fall back to the first item.
    /// </summary>
    internal void ApplyWritebackSettings(WritebackSettingsEditorState state) {
        _isSyncingWritebackConfig = true;
        try {
            SelectedWritebackModeItem = WritebackModeItems
                .FirstOrDefault(item => item.Key == WritebackModes.NormalizeOrDefault(state.WritebackMode))
                ?? WritebackModeItems[0];
            IsConsolidateLayer = SelectedWritebackModeItem.Key == "clone_to_layer" && state.ConsolidateLayer;
            SelectedTranslationColorModeItem = TranslationColorModeItems
                .FirstOrDefault(item => item.Key == TranslationColorModes.Normalize(state.TranslationColorMode))
                ?? TranslationColorModeItems[0];
            AdvancedWritebackEnabled = state.AdvancedEnabled;
            DbTextLayer = state.Layers.DbText;
            MTextLayer = state.Layers.MText;
            AttributeReferenceLayer = state.Layers.AttributeReference;
            DimensionLayer = state.Layers.Dimension;
            _writebackLayerSettings = state.Layers;
            _writebackStyleSettings = state.Styles;
            SyncStyleInputs();
        } finally { _isSyncingWritebackConfig = false; }
        SaveTaskConfig();
        OnPropertyChanged(nameof(IsConsolidateLayerAvailable));
    }

    /// <summary>
    /// Parse accepts only positive numbers in invariant format. "2.5" gives 2.5, while "0", "abc"
    /// and "2,5" give null, which means no override.
    /// </summary>
    private static WritebackStyleOverride BuildStyle(string font, string height, string widthFactor, string color) {
        static double? Parse(string value) => double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed : null;
        return new WritebackStyleOverride {
            Font = font.Trim(),
            Height = Parse(height),
            WidthFactor = Parse(widthFactor),
            Color = color.Trim()
        };
    }

    /// <summary>
    /// Reverse of BuildStyle. Each entity type's override goes back into the four text inputs, with
    /// numbers formatted in invariant culture and null shown as empty.
    /// </summary>
    private void SyncStyleInputs() {
        var values = new[] { _writebackStyleSettings.DbText, _writebackStyleSettings.MText,
            _writebackStyleSettings.AttributeReference, _writebackStyleSettings.Dimension };
        var db = values[0]; DbTextFont = db.Font; DbTextHeight = Format(db.Height);
        DbTextWidthFactor = Format(db.WidthFactor); DbTextColor = db.Color;
        var m = values[1]; MTextFont = m.Font; MTextHeight = Format(m.Height);
        MTextWidthFactor = Format(m.WidthFactor); MTextColor = m.Color;
        var attr = values[2]; AttributeReferenceFont = attr.Font; AttributeReferenceHeight = Format(attr.Height);
        AttributeReferenceWidthFactor = Format(attr.WidthFactor); AttributeReferenceColor = attr.Color;
        var dim = values[3]; DimensionFont = dim.Font; DimensionHeight = Format(dim.Height);
        DimensionWidthFactor = Format(dim.WidthFactor); DimensionColor = dim.Color;
    }

    /// <summary>
    /// Formats with the invariant culture so the text parses back through BuildStyle regardless of
    /// the user's locale.
    /// </summary>
    private static string Format(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// The config is saved first so the AutoCAD command reads the current colour settings. The
    /// command string is queued to run in AutoCAD's command context; the trailing space acts as
    /// Enter.
    /// </summary>
    private void SyncTranslationColors() {
        SaveTaskConfig();
        // 在 AutoCAD 命令上下文中执行颜色同步
        var doc = AutoCadApp.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        doc.SendStringToExecute("TW_SYNC_TRANSLATION_COLORS ", true, false, false);
    }

    /// <summary>
    /// Layer and style inputs are filled under the sync flag. The selections below are assigned
    /// outside it, and source, target and domain changes always save, so a load writes the task
    /// config back. Target language is chosen from the task config, then the session, then the
    /// translator config, then "en"; unknown codes fall to the first list item.
    /// </summary>
    private void SyncConfigToToolbar() {
        var config = _taskConfig ?? TaskConfig.CreateDefault(_drawingId);
        _writebackLayerSettings = config.WritebackLayers ?? new WritebackLayerSettings();
        _writebackStyleSettings = config.WritebackStyles ?? new WritebackStyleSettings();
        _isSyncingWritebackConfig = true;
        try {
            DbTextLayer = _writebackLayerSettings.DbText;
            MTextLayer = _writebackLayerSettings.MText;
            AttributeReferenceLayer = _writebackLayerSettings.AttributeReference;
            DimensionLayer = _writebackLayerSettings.Dimension;
            SyncStyleInputs();
            AdvancedWritebackEnabled = config.AdvancedWritebackEnabled;
        } finally { _isSyncingWritebackConfig = false; }

        var sourceLanguage = _taskConfig?.SourceLanguage ?? _config.SourceLanguage ?? "zh";
        var targetLanguage = _taskConfig?.TargetLanguage ?? _session.TargetLanguage ?? _config.TargetLanguage ?? "en";
        var domain = _taskConfig?.Domain ?? "";
        SelectedSourceLanguage = SourceLanguages.FirstOrDefault(l => l.Code == sourceLanguage) ?? SourceLanguages[0];
        SelectedTargetLanguage = TargetLanguages.FirstOrDefault(l => l.Code == targetLanguage) ?? TargetLanguages[0];
        SelectedDomainItem = DomainItems.FirstOrDefault(d => d.Key == domain) ?? DomainItems[0];
        var writebackMode = WritebackModes.NormalizeOrDefault(config.WritebackMode);
        SelectedWritebackModeItem = WritebackModeItems.FirstOrDefault(w => w.Key == writebackMode) ?? WritebackModeItems[0];
        IsConsolidateLayer = config.ConsolidateLayer;
        var colorMode = TranslationColorModes.Normalize(config.TranslationColorMode);
        // First throws if no item matches, so this relies on TranslationColorModes.Normalize
        // returning one of the two listed keys.
        SelectedTranslationColorModeItem = TranslationColorModeItems.First(item => item.Key == colorMode);

        // Maps the configured translator key to a display label. Unknown keys are shown as they
        // are, and a null key shows "Mock".
        CurrentTranslatorDisplay = _config.Translator switch {
            "deepseek" => $"DeepSeek ({_config.Model})",
            "composia_codex" => $"ComposiaStack ({_config.ComposiaModel})",
            "azure_translator" => "Microsoft Azure Translator",
            "baidu_translator" => "百度通用文本翻译",
            "mock" => "Mock",
            _ => _config.Translator ?? "Mock"
        };
        OnPropertyChanged(nameof(SourceLanguageLabel));
        OnPropertyChanged(nameof(TargetLanguageLabel));
        OnPropertyChanged(nameof(IsConsolidateLayerAvailable));
    }

    /// <summary>
    /// With no batches there is a single "all" entry and no batch filter. Otherwise the list holds
    /// "latest" (highest batch number), "all", then each batch in descending order, with a warning
    /// label where no members can be recovered. For example, batches 1, 2 and 3 give five items:
    /// latest(3), all, 3, 2, 1. The "latest" entry is selected when GetDefaultBatch returns a
    /// batch, and "all" otherwise.
    /// </summary>
    private void BuildBatchFilter() {
        BatchFilterItems.Clear();
        var batches = _session.ExtractionBatches;
        if (batches is null || batches.Count <= 0) {
            BatchFilterItems.Add(new BatchFilterItem("all", "📦 全部", null));
            _selectedBatchFilterItem = BatchFilterItems[0];
            _batchFilter = null;
            return;
        }

        var latest = batches.Max(b => b.Batch);
        var defaultBatch = ExtractionBatchScope.GetDefaultBatch(_session);
        var latestCount = ExtractionBatchScope.CountMembers(_session, latest);
        BatchFilterItems.Add(new BatchFilterItem("latest",
            latestCount > 0 ? $"🆕 当前批次 (批次{latest})" : $"⚠ 批次{latest}（历史范围不可用）", latest));
        BatchFilterItems.Add(new BatchFilterItem("all", $"📦 全部批次 ({_session.Units.Count}条)", null));

        foreach (var b in batches.OrderByDescending(b => b.Batch)) {
            // "full" and "window_selection" get readable labels; any other mode is shown as
            // stored.
            var mode = b.Mode switch { "full" => "整图", "window_selection" => "框选", _ => b.Mode };
            var members = ExtractionBatchScope.CountMembers(_session, b.Batch);
            var memberLabel = members > 0 ? $"{members}条" : $"历史{b.Count}条，范围不可用";
            BatchFilterItems.Add(new BatchFilterItem(
                b.Batch.ToString(),
                $"   批次{b.Batch}  {mode}  {b.Timestamp:MM/dd HH:mm}  ({memberLabel})",
                b.Batch));
        }
        // _batchFilter takes the default batch itself, while the selected item is always the first
        // ("latest") entry when that default exists.
        _selectedBatchFilterItem = defaultBatch is not null
            ? BatchFilterItems[0]
            : BatchFilterItems.First(item => item.BatchNumber is null);
        _batchFilter = defaultBatch;
        OnPropertyChanged(nameof(SelectedBatchFilterItem));
        OnPropertyChanged(nameof(ShowBatchFilter));
    }

    /// <summary>
    /// Scans the glossary folder. A file is attached if its path is in the project manifest refs,
    /// the session refs, or marked global in .meta.json. Only CSV files present in the folder can
    /// become active, so refs pointing elsewhere are dropped from _glossaryRefs. If the folder is
    /// missing, the file list is cleared and the earlier refs and global flags are kept.
    /// </summary>
    private void BuildGlossaryRefs() {
        var glossaryFolder = IOPath.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Pelrenor", "glossaries");

        _allGlossaryFiles.Clear();
        if (!Directory.Exists(glossaryFolder)) return;

        var globalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var globalMetaPath = IOPath.Combine(glossaryFolder, ".meta.json");
        if (System.IO.File.Exists(globalMetaPath)) {
            try {
                // .meta.json maps file paths to a global flag. An unreadable or malformed file is
                // ignored and treated as having no global glossaries.
                var meta = JsonSerializer.Deserialize<Dictionary<string, bool>>(System.IO.File.ReadAllText(globalMetaPath));
                if (meta is not null)
                    foreach (var (key, value) in meta)
                        if (value) globalPaths.Add(key);
            } catch { }
        }
        _cachedGlobalGlossaryPaths = globalPaths;

        var sessionRefs = new HashSet<string>(_session.GlossaryRefs ?? [], StringComparer.OrdinalIgnoreCase);
        var projectRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            var manifest = _projectStore.LoadManifest(_projectId);
            if (manifest?.GlossaryRefs is { Length: > 0 })
                foreach (var r in manifest.GlossaryRefs) projectRefs.Add(r);
        } catch (Exception ex) {
            Log.Debug(ex, "Could not load project manifest glossary_refs for {ProjectId}", _projectId);
        }
        var activeSet = new HashSet<string>(projectRefs, StringComparer.OrdinalIgnoreCase);
        foreach (var r in sessionRefs) activeSet.Add(r);
        foreach (var r in globalPaths) activeSet.Add(r);

        foreach (var file in Directory.GetFiles(glossaryFolder, "*.csv")) {
            var displayName = IOPath.GetFileNameWithoutExtension(file);
            var termCount = CountCsvLines(file);
            _allGlossaryFiles.Add(new GlossaryFileInfo {
                FilePath = file, DisplayName = displayName,
                IsSelected = activeSet.Contains(file), TermCount = termCount
            });
        }

        _glossaryRefs = [.. _allGlossaryFiles.Where(g => g.IsSelected).Select(g => g.FilePath)];
        AttachedGlossaryCount = _glossaryRefs.Length;
        GlossarySummaryText = AttachedGlossaryCount == 0 ? "未加载术语表" : $"已加载 {AttachedGlossaryCount} 个术语表";
    }

    /// <summary>
    /// Treats the first line as a header. 11 lines give 10 terms, an empty file gives 0, and a read
    /// failure also gives 0.
    /// </summary>
    private static int CountCsvLines(string path) {
        try { return Math.Max(0, System.IO.File.ReadAllLines(path).Length - 1); }
        catch { return 0; }
    }

    /// <summary>
    /// Groups units by normalized text, falling back to source text when it is blank, and makes one
    /// row per group from its first unit, passing the whole group to SetGroupUnits. For example,
    /// three units whose normalized text is the same become one row. Rows are new objects, so
    /// checkbox selections from before the rebuild are not kept.
    /// </summary>
    private void RebuildRows() {
        _allRows = [];
        var grouped = _session.Units.GroupBy(u =>
            string.IsNullOrWhiteSpace(u.NormalizedText) ? u.SourceText : u.NormalizedText);
        foreach (var group in grouped) {
            var units = group.ToList();
            var row = new TranslationUnitRow(units[0]);
            row.SetGroupUnits(units);
            row.PropertyChanged += OnRowPropertyChanged;
            _allRows.Add(row);
        }
        ApplyFilter();
        UpdateCounts();
    }

    // ─── 属性变更回调 ───

    partial void OnSelectedRowChanged(TranslationUnitRow value) => PopulateDetail(value);

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedCountChanged(int value) => OnPropertyChanged(nameof(SelectedCountText));

    /// <summary>
    /// A null selection is ignored and the previous filter stays. Otherwise the grid, the counters
    /// and the translate button label all switch to the new batch.
    /// </summary>
    partial void OnSelectedBatchFilterItemChanged(BatchFilterItem value) {
        if (value is null) return;
        _batchFilter = value.BatchNumber;
        ApplyFilter();
        UpdateCounts();
        OnPropertyChanged(nameof(TranslateButtonLabel));
    }

    partial void OnSelectedSourceLanguageChanged(LanguageItem value) {
        OnPropertyChanged(nameof(SourceLanguageLabel));
        SaveTaskConfig();
    }

    /// <summary>
    /// The config is saved even during load. After load, every unit in the session loses its
    /// target, not only those in the batch. Rows are rebuilt before the prefill so the cleared
    /// state shows even when the prefill returns early, then rebuilt again to show any translations
    /// recovered for the new language.
    /// </summary>
    partial void OnSelectedTargetLanguageChanged(LanguageItem value) {
        OnPropertyChanged(nameof(TargetLanguageLabel));
        SaveTaskConfig();
        // While loading, LoadDataAsync builds the rows and runs the prefill itself.
        if (IsLoading) return;
        if (_session.Units.Any(u => !string.IsNullOrWhiteSpace(u.TargetText))) {
            _session = _session with {
                Units = _session.Units.Select(u => u with {
                    TargetText = "",
                    TranslationSource = "",
                    Status = TranslationUnitStatus.extracted,
                    Confidence = null,
                    TargetSourceFingerprint = ""
                }).ToArray()
            };
        }
        RebuildRows();
        PreFillFromDwgXrecords();
        RebuildRows();
    }

    partial void OnSelectedDomainItemChanged(DomainItem value) => SaveTaskConfig();

    /// <summary>
    /// The consolidate option's availability depends on the mode, so it is renotified even while
    /// syncing.
    /// </summary>
    partial void OnSelectedWritebackModeItemChanged(WritebackModeItem value) {
        OnPropertyChanged(nameof(IsConsolidateLayerAvailable));
        if (!_isSyncingWritebackConfig) SaveTaskConfig();
    }

    /// <summary>
    /// Each writeback input saves the whole task config on every property change, except while the
    /// code itself is pushing values in under the sync flag.
    /// </summary>
    partial void OnIsConsolidateLayerChanged(bool value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAdvancedWritebackEnabledChanged(bool value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDbTextLayerChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnMTextLayerChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAttributeReferenceLayerChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDimensionLayerChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDbTextFontChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnMTextFontChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAttributeReferenceFontChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDimensionFontChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDbTextHeightChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnMTextHeightChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAttributeReferenceHeightChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDimensionHeightChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDbTextWidthFactorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnMTextWidthFactorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAttributeReferenceWidthFactorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDimensionWidthFactorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDbTextColorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnMTextColorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnAttributeReferenceColorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnDimensionColorChanged(string value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }
    partial void OnSelectedTranslationColorModeItemChanged(TranslationColorModeItem value) { if (!_isSyncingWritebackConfig) SaveTaskConfig(); }

    /// <summary>
    /// Forwards every open or close to the view so it can play the drawer animation.
    /// </summary>
    partial void OnIsGlossaryDrawerOpenChanged(bool value) => GlossaryDrawerAnimationRequested?.Invoke(value);

    // ─── 释放 ───

    public void Dispose() {
        _translateCts?.Cancel();
        _translateCts?.Dispose();
        _agentWorkflowClient = null;
        foreach (var r in _allRows) r.PropertyChanged -= OnRowPropertyChanged;
    }
}
