/*
 * Four form view models configure SAP Business One sync jobs: two imports (purchase orders and
 * goods receipt matching) and two exports (A/R invoices and goods receipts), all built on
 * SAPB1BaseViewModel. Each class has two constructors. One loads a saved SyncConfig, rejects it
 * unless its integration type matches, builds the child view models and then calls ApplySettings
 * to copy the stored settings into them. The other starts a new job with a default name, default
 * connection settings, the last workflow step and a default mapping built in code.
 * ValidateBeforeSave gates saving, BuildConfig turns the current child view model state back into
 * JsonSettings, and CleanTemp drops unsaved edits by running ApplySettings again.
 */
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Purchase order import. Besides the shared connection, step, schedule and error settings, it
    /// tracks which Text form field receives the PO number and which of two source values fills
    /// that field.
    /// </summary>
    [DescriptionAttribute(@"pack://application:,,,/Images/sap.png", "SAP Business One: Import Purchase Order")]
    class SAPB1PurchaseOrderImportViewModel: SAPB1BaseViewModel
    {
        public SAPB1PurchaseOrderImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // If GetSettings() returns null, ImportSettings is null and the null-conditional check
            // below also fails, so a missing settings object and a wrong integration type both
            // throw the same exception.
            ImportSettings = config.GetSettings()?.GetImportSettings();
            if (ImportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.PurchaseOrderImport)
                throw new Exception("invalid config");

            // StepNames must be filled before ApplySettings runs, because ApplySettings looks up
            // the saved step in this list.
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            PONumberFieldId = BuildPONumberFieldSelectorViewModel();

            // These child view models are created before ApplySettings because it writes the saved
            // schedule, error person, return step and mapping straight into them; a null one would
            // throw a NullReferenceException there.
            RunSchedule = new RunScheduleViewModel();
            // The saved-config path passes -1 here, while the new-job path passes the current
            // user's id.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1,
                false);
            FieldMapping = new ImportFieldMappingViewModel();

            ApplySettings();
            SetConnectionStatus(false, null);
        }

        public SAPB1PurchaseOrderImportViewModel(FormViewModel parent):base(parent)
        {
            // For a new job nothing is loaded, so ImportSettings starts empty and is filled with
            // defaults step by step instead of through ApplySettings.
            ImportSettings = new ImportSettings();
            ImportSettings.Name = GetName("PO Import");

            // Read once so the error action defaults to the current user; the value is null when
            // Parent.User is null.
            var userId = Parent.User?.Id;
            InitDefaultSAPB1Settings();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new job defaults to the last workflow step in the list.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            PONumberFieldId = BuildPONumberFieldSelectorViewModel();
            // No field is preselected, and source 0 is chosen, which is the "Master PO" entry of
            // BuildFieldSelectorSourceItems.
            PONumberFieldId.SetFieldMappingWithSource(null, 0);

            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            FieldMapping = new ImportFieldMappingViewModel();
            // The default mapping is set before InitMapping, so the settings passed to
            // SetFieldsMapping already carry it.
            ImportSettings.SAPB1Mapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
            SetConnectionStatus(false, null);
        }

        /// <summary>
        /// Only Text-type form fields are offered for the PO number; the two source items and a
        /// resource text are passed along with the selector.
        /// </summary>
        FieldSelectorWithSourceViewModel BuildPONumberFieldSelectorViewModel()=>
            new FieldSelectorWithSourceViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text,
                BuildFieldSelectorSourceItems(), SyncText.POImportPoNumberShouldBeSelected);

        /// <summary>
        /// These Ids are the values stored as SourceNumberSource: 0 for "Master PO" and 1 for "Doc
        /// Num". ApplySettings and BuildConfig both depend on this numbering, so changing the
        /// numbers changes the meaning of saved configs.
        /// </summary>
        FieldSelectorSourceItem[] BuildFieldSelectorSourceItems()=> 
            new FieldSelectorSourceItem [] {
                new FieldSelectorSourceItem() {
                    Id = 0, Name = "Master PO"
                },
                new FieldSelectorSourceItem() {
                    Id = 1, Name = "Doc Num"
                }
            };

        /// <summary>
        /// Copies the stored ImportSettings into the connection fields and into each child view
        /// model, then rebuilds the display texts and the field mapping. The constructor calls it
        /// at load time, and CleanTemp calls it to drop unsaved edits.
        /// </summary>
        protected override void ApplySettings()
        {
            ApplySAPB1Settings(ImportSettings.SAPB1Settings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            // A missing SourceNumberSource becomes 0 through GetValueOrDefault, so settings
            // without a source fall back to the "Master PO" item.
            PONumberFieldId.SetFieldMappingWithSource(ImportSettings.SourceNumberFieldId, ImportSettings.SourceNumberSource.GetValueOrDefault());
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);
            // Null parts print as empty text. For example, Server "srv1" with no CompanyDB gives
            // "From srv1/".
            SyncItemConnectionText = $"From {SAPB1Settings?.Server ?? ""}/{SAPB1Settings?.CompanyDB ?? ""}";
            InitSyncItemScheduleText(SelectedStepName, "Import PO", true, RunSchedule);
            InitMapping(ImportSettings);
        }

        /// <summary>
        /// Maps against the form's fields as they are; unlike the export classes, this class adds
        /// no synthetic template fields.
        /// </summary>
        void InitMapping(ImportSettings settings)=>
            SetFieldsMapping(FieldMapping, Parent.Model?.Fields, settings);

        FieldSelectorWithSourceViewModel _poNumberFieldId;

        public FieldSelectorWithSourceViewModel PONumberFieldId 
        {
            get => _poNumberFieldId;
            set => this.ChangePropertyValue(ref _poNumberFieldId, value);
        }

        ImportFieldMappingViewModel _fieldMapping;

        public ImportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. A null child view model makes
        /// its null-conditional call yield null, and the != true test counts that as a failure too.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateConnectionSettings())
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            // The PO number selector must pass its own validation; this class does not validate
            // FieldMapping.
            if (PONumberFieldId?.Validate() != true)
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            // Both import classes pass true as the second argument here; the export classes call
            // the one-argument form.
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;
            
            return true;
        }

        /// <summary>
        /// Builds the saved form from the current UI state rather than from ImportSettings; only
        /// the name is taken from ImportSettings. SourceNumberSource becomes 0 when no source item
        /// is selected, which matches the "Master PO" default. The two calls below then add the
        /// shared SAPB1 settings, the mapping and the schedule.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings()
            {
                IntegrationType = JsonIntegrationType.PurchaseOrderImport,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings()
                {
                    SourceNumberFieldId = PONumberFieldId.GetMappedField(),
                    SourceNumberSource = PONumberFieldId.SelectedSourceItem?.Id ?? 0
                }
            };

            InitBaseSAPB1Settings(config.ImportSettings, FieldMapping.GetMapping());
            UpdateSchedule(config.ImportSettings, RunSchedule);
            return config;
        }

        protected override bool IsExport => false;
        
        public override string CustomRunText => "Custom Import";

        /// <summary>
        /// Cancels any running connection test, then reloads the stored settings so unsaved edits
        /// disappear, and only then runs the base cleanup.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// The external SAP fields this job maps against come from the purchase order import list.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => SAPB1Fields.POImport_Fields;
    }

    /// <summary>
    /// Goods receipt matching import. It has the same structure as the purchase order import, but
    /// uses two checkbox options and an ExportFieldMappingViewModel instead of the PO number
    /// selector and the import mapping.
    /// </summary>
    [DescriptionAttribute(@"pack://application:,,,/Images/sap.png", "SAP Business One: Goods Receipt matching")]
    class SAPB1GrMatchingImportViewModel : SAPB1BaseViewModel
    {
        public SAPB1GrMatchingImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // As in the purchase order import, a null settings object or any integration type
            // other than GrMatching throws.
            ImportSettings = config.GetSettings()?.GetImportSettings();
            if (ImportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.GrMatching)
                throw new Exception("invalid config");

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // This checkbox and MatchLogicByInvoiceTotal below must exist before ApplySettings,
            // which sets their IsChecked values from the stored settings.
            SkipCheckReceiptOpenQuantity = new CheckboxSettingsViewModel();

            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1,
                false);
            FieldMapping = new ExportFieldMappingViewModel();
            MatchLogicByInvoiceTotal = new CheckboxSettingsViewModel();

            ApplySettings();
            SetConnectionStatus(false, null);
        }

        public SAPB1GrMatchingImportViewModel(FormViewModel parent) : base(parent)
        {
            ImportSettings = new ImportSettings();
            ImportSettings.Name = GetName("GR Matching");

            var userId = Parent.User?.Id;
            InitDefaultSAPB1Settings();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // The new-job path leaves both checkboxes as they were constructed, because it never
            // calls ApplySettings.
            SkipCheckReceiptOpenQuantity = new CheckboxSettingsViewModel();

            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            FieldMapping = new ExportFieldMappingViewModel();
            MatchLogicByInvoiceTotal = new CheckboxSettingsViewModel();
            ImportSettings.SAPB1Mapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
            SetConnectionStatus(false, null);
        }

        protected override void ApplySettings()
        {
            ApplySAPB1Settings(ImportSettings.SAPB1Settings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);
            // Each stored flag maps one-to-one onto a checkbox, and BuildConfig writes it back
            // from IsChecked.
            SkipCheckReceiptOpenQuantity.IsChecked = ImportSettings.MatchSkipCheckReceiptOpenQuantity;
            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);
            MatchLogicByInvoiceTotal.IsChecked = ImportSettings.MatchLogicByInvoiceTotal;
            SyncItemConnectionText = $"From {SAPB1Settings?.Server ?? ""}/{SAPB1Settings?.CompanyDB ?? ""}";
            InitSyncItemScheduleText(SelectedStepName, "Import PO", true, RunSchedule);
            InitMapping(ImportSettings);
        }

        void InitMapping(ImportSettings settings)=>
            SetFieldsMapping(FieldMapping, Parent.Model?.Fields, settings);

        CheckboxSettingsViewModel _skipCheckReceiptOpenQuantity;

        public CheckboxSettingsViewModel SkipCheckReceiptOpenQuantity 
        {
            get => _skipCheckReceiptOpenQuantity;
            set => this.ChangePropertyValue(ref _skipCheckReceiptOpenQuantity, value);
        }

        ExportFieldMappingViewModel _fieldMapping;

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        CheckboxSettingsViewModel _matchLogicByInvoiceTotal;

        public CheckboxSettingsViewModel MatchLogicByInvoiceTotal
        {
            get => _matchLogicByInvoiceTotal;
            set => this.ChangePropertyValue(ref _matchLogicByInvoiceTotal, value);
        }

        /// <summary>
        /// Same order as the purchase order import, except that the field mapping is validated last
        /// in place of a PO number selector check.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateConnectionSettings())
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson()!=true)
                return false;

            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;

            if (FieldMapping?.Validate()!=true)
                return false;
            return true;
        }

        /// <summary>
        /// Only the two matching flags are specific to this class; the mapping and schedule are
        /// added below, as in the other classes.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings()
            {
                IntegrationType = JsonIntegrationType.GrMatching,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings()
                {
                    MatchSkipCheckReceiptOpenQuantity = SkipCheckReceiptOpenQuantity.IsChecked,
                    MatchLogicByInvoiceTotal = MatchLogicByInvoiceTotal.IsChecked
                }
            };

            InitBaseSAPB1Settings(config.ImportSettings, FieldMapping.GetMapping());
            UpdateSchedule(config.ImportSettings, RunSchedule);
            return config;
        }
        
        protected override bool IsExport => false;
        
        public override string CustomRunText => "Custom Import";

        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// The external SAP fields for goods receipt matching.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => SAPB1Fields.GRMatching_Fields;
    }

    /// <summary>
    /// A/R invoice export. It reads ExportSettings instead of ImportSettings, adds a
    /// duplicate-check option and a result document field, and extends the mapping source with
    /// synthetic template fields.
    /// </summary>
    [DescriptionAttribute(@"pack://application:,,,/Images/sap.png", "SAP Business One: Export A/R Invoice")]
    class SAPB1ArInvoiceExportViewModel : SAPB1BaseViewModel
    {
        public SAPB1ArInvoiceExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            // A null settings object or any integration type other than ArInvoice throws the same
            // exception.
            ExportSettings = config.GetSettings()?.GetExportSettings();
            if (ExportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.ArInvoice)
                throw new Exception("invalid config");

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            // DeduplicateSettings and ResultTxnID are set up before ApplySettings writes
            // IsUniqueCheck and ResultTxnIDFieldId into them.
            DeduplicateSettings = new DeduplicateSettingsViewModel();
            ResultTxnID = BuildResultDocIDFieldSelectorViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1,
                false);
            FieldMapping = new ExportFieldMappingViewModel();

            ApplySettings();
            SetConnectionStatus(false, null);
        }

        public SAPB1ArInvoiceExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("A/R Invoice export");

            var userId = Parent.User?.Id;
            InitDefaultSAPB1Settings();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            DeduplicateSettings = new DeduplicateSettingsViewModel();
            ResultTxnID = BuildResultDocIDFieldSelectorViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            FieldMapping = new ExportFieldMappingViewModel();
            ExportSettings.SAPB1Mapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            SetConnectionStatus(false, null);
        }

        /// <summary>
        /// The result document id can go only into a Text form field; null is passed as the
        /// selector's third argument.
        /// </summary>
        FieldSelectorViewModel BuildResultDocIDFieldSelectorViewModel()=>
            new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, null);

        protected override void ApplySettings()
        {
            ApplySAPB1Settings(ExportSettings.SAPB1Settings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            DeduplicateSettings.IsUniqueCheck = ExportSettings.IsUniqueCheck;
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            // Exports read "To server/db", for example "To srv1/Sales".
            SyncItemConnectionText = $"To {SAPB1Settings?.Server ?? ""}/{SAPB1Settings?.CompanyDB ?? ""}";
            // Exports use a separate schedule-text helper that takes neither the label nor the
            // flag the imports pass.
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            InitMapping(ExportSettings);
        }

        /// <summary>
        /// Builds the mapping source list from the form's fields, placing each synthetic template
        /// field right after the field it came from.
        /// </summary>
        void InitMapping(ExportSettings settings)
        {
            var fieldMapper = new List<FieldMetaData>();
            // With no model or no fields, an empty list is passed on instead of null.
            if (Parent.Model?.Fields!=null)
            {
                foreach (var item in Parent.Model.Fields)
                {
                    fieldMapper.Add(item);
                    // For example, fields A (no parent) and B (parent 3, name "WO#") produce the
                    // list A, B, then B's template field.
                    var templetField = BuildBatchTemplateIfPossible(item);
                    if (templetField != null)
                        fieldMapper.Add(templetField);
                }
            }
            SetFieldsMapping(FieldMapping, fieldMapper, settings);
        }

        /// <summary>
        /// Returns a synthetic mapping entry for a child field (one that has a ParentId) whose name
        /// contains "WO"; every other field yields null. It is public and static so the goods
        /// receipt export can reuse it.
        /// </summary>
        public static FieldMetaData BuildBatchTemplateIfPossible(FieldMetaData field)
        {
            if (field == null || !field.ParentId.HasValue)
                return null;
            // This is an ordinal, case-sensitive substring test, so "WO#" matches and "wo#" does
            // not. LocalId is offset by 10000: field 42 with ParentId 7 yields template 10042 with
            // ParentId 7.
            if (field.Name.Contains("WO"))
                return new FieldMetaData()
                {
                    LocalId = field.LocalId + 10000,
                    Name = "PO# - PART - WO#",
                    ParentId = field.ParentId
                };
            return null;
        }

        DeduplicateSettingsViewModel _deduplicateSettings;

        public DeduplicateSettingsViewModel DeduplicateSettings
        {
            get => _deduplicateSettings;
            set => this.ChangePropertyValue(ref _deduplicateSettings, value);
        }

        FieldSelectorViewModel _resultTxnID;

        public FieldSelectorViewModel ResultTxnID
        {
            get => _resultTxnID;
            set => this.ChangePropertyValue(ref _resultTxnID, value);
        }

        ExportFieldMappingViewModel _fieldMapping;

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        /// <summary>
        /// Same checks as the imports, except that the return-step check uses the one-argument call
        /// and the mapping is validated last.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateConnectionSettings())
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
                return false;

            if (FieldMapping?.Validate() != true)
                return false;
            return true;
        }

        /// <summary>
        /// IsUniqueCheck and the result document field come from the current UI state; the shared
        /// settings, mapping and schedule are added below.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings()
            {
                IntegrationType = JsonIntegrationType.ArInvoice,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings()
                {
                    IsUniqueCheck = DeduplicateSettings.IsUniqueCheck,
                    ResultTxnIDFieldId = ResultTxnID.GetMappedField()
                }
            };

            InitBaseSAPB1Settings(config.ExportSettings, FieldMapping.GetMapping());
            UpdateSchedule(config.ExportSettings, RunSchedule);
            return config;
        }
        
        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// The external SAP fields for A/R invoice export.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => SAPB1Fields.ARInvoice_Fields;
    }

    /// <summary>
    /// Goods receipt export. It is the A/R invoice export without the duplicate-check option, and
    /// it shares that class's static template helper.
    /// </summary>
    [DescriptionAttribute(@"pack://application:,,,/Images/sap.png", "SAP Business One: Export Goods Receipt")]
    class SAPB1GoodsReceiptExportViewModel : SAPB1BaseViewModel
    {
        public SAPB1GoodsReceiptExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // A null settings object or any integration type other than GoodsReceiptExport throws.
            if (ExportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.GoodsReceiptExport)
                throw new Exception("invalid config");

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            // ResultTxnID must exist before ApplySettings calls SetFieldMapping on it.
            ResultTxnID = BuildResultDocIDFieldSelectorViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1,
                false);
            FieldMapping = new ExportFieldMappingViewModel();

            ApplySettings();
            SetConnectionStatus(false, null);
        }

        public SAPB1GoodsReceiptExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("Goods Receipt export");

            var userId = Parent.User?.Id;
            InitDefaultSAPB1Settings();
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ResultTxnID = BuildResultDocIDFieldSelectorViewModel();

            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, false);
            FieldMapping = new ExportFieldMappingViewModel();
            ExportSettings.SAPB1Mapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ExportSettings);
            SetConnectionStatus(false, null);
        }

        FieldSelectorViewModel BuildResultDocIDFieldSelectorViewModel()=>
            new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, null);

        /// <summary>
        /// Same sequence as the A/R invoice export, minus the duplicate-check flag.
        /// </summary>
        protected override void ApplySettings()
        {
            ApplySAPB1Settings(ExportSettings.SAPB1Settings);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            SyncItemConnectionText = $"To {SAPB1Settings?.Server ?? ""}/{SAPB1Settings?.CompanyDB ?? ""}";
            InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            InitMapping(ExportSettings);
        }

        void InitMapping(ExportSettings settings)
        {
            var fieldMapper = new List<FieldMetaData>();
            if (Parent.Model?.Fields != null)
            {
                foreach (var item in Parent.Model.Fields)
                {
                    fieldMapper.Add(item);
                    // Reuses the A/R invoice helper, so both exports offer the same template
                    // fields.
                    var templetField = SAPB1ArInvoiceExportViewModel.BuildBatchTemplateIfPossible(item);
                    if (templetField != null)
                        fieldMapper.Add(templetField);
                }
            }
            SetFieldsMapping(FieldMapping, fieldMapper, settings);
        }

        FieldSelectorViewModel _resultTxnID;

        public FieldSelectorViewModel ResultTxnID
        {
            get => _resultTxnID;
            set => this.ChangePropertyValue(ref _resultTxnID, value);
        }

        ExportFieldMappingViewModel _fieldMapping;

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => this.ChangePropertyValue(ref _fieldMapping, value);
        }

        public override bool ValidateBeforeSave()
        {
            if (!ValidateConnectionSettings())
                return false;

            if (!ValidateApprovalStep(SelectedStepName))
                return false;

            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;

            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
                return false;

            // The mapping is validated last; any earlier failure returns before it is reached.
            if (FieldMapping?.Validate() != true)
                return false;
            return true;
        }

        /// <summary>
        /// Only the result document field is specific to this export; the rest is added by the two
        /// calls below.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var config = new JsonSettings()
            {
                IntegrationType = JsonIntegrationType.GoodsReceiptExport,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings()
                {
                    ResultTxnIDFieldId = ResultTxnID.GetMappedField()
                }
            };

            InitBaseSAPB1Settings(config.ExportSettings, FieldMapping.GetMapping());
            UpdateSchedule(config.ExportSettings, RunSchedule);
            return config;
        }
        
        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Cancels the connection test, then reloads stored settings over any unsaved edits before
        /// the base cleanup, as in the other three classes.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// The external SAP fields for goods receipt export.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => SAPB1Fields.GoodsReceipt_Fields;
    }
}
