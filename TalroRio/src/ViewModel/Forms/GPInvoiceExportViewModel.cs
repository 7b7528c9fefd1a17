/*
 * View model for a form that sets up an invoice export to a GP server and database. It loads
 * stored settings into bindable properties, validates them, writes them back as JSON settings, and
 * can test the connection. The constructor taking a SyncConfig rebuilds an existing export and
 * rejects configs of any other integration type. The other constructor starts a new export with
 * defaults. ApplySettings copies ExportSettings into the properties, and CleanTemp calls it again
 * to discard unsaved edits after cancelling any pending connection test. Small item classes for
 * step, hour and person lists follow the view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
	[Description("pack://application:,,,/Images/logo_greatplains_text.png", "GP: Export Invoice (eConnect)")]
	internal class GPInvoiceExportViewModel : UIConfigImportExportViewModel, ITestExporterConnectionModel
	{
		/// <summary>
		/// Passed to ConnectionTester as the time limit for each GP connection test.
		/// </summary>
		private static readonly TimeSpan TestConnectionTimeout = TimeSpan.FromSeconds(30);

		/// <summary>
		/// The lambda reads GPServer and GPDatabase each time a test starts, so a test uses the
		/// values typed at that moment, not those present at construction.
		/// </summary>
		private readonly ConnectionTester<TestGPConnectionResult> _connectionTester;

		/// <summary>
		/// Reopens a saved export. StepNames, RunSchedule, ErrorAction and ExportFieldMapping must
		/// exist before ApplySettings runs, because it writes into each of them.
		/// </summary>
		public GPInvoiceExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{
			TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };

			ExportSettings = config.GetSettings().GetExportSettings();
			// Building this form from a config of another integration type fails here instead of
			// showing mismatched settings.
			if (ExportSettings.IntegrationType != IntegrationType.InvoiceExport)
				throw new Exception("invalid config");

			_connectionTester =
				new ConnectionTester<TestGPConnectionResult>(ct => AsyncServiceClient.TestGPConnectionAsync(GPServer, GPDatabase, ct), TestConnectionTimeout);

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames);
			ExportFieldMapping = new ExportFieldMappingViewModel();
			ApplySettings();
			SetConnectionStatus(false);
		}

		/// <summary>
		/// Runs a silent test (showMessage false) only when sync is enabled, so a failure is logged
		/// but no message box appears.
		/// </summary>
		public async Task TestConnectionIfEnabledAsync()
		{
			if (IsSyncEnabled)
				await TestGPConnectionAsync(false);
		}

		/// <summary>
		/// Sets up a blank export: the server defaults to "localhost", the database, account number
		/// and batch template are empty, and the step is whatever GetLastStep picks. ApplySettings
		/// isn't called here, so the field mapping is filled directly from the new ExportSettings.
		/// </summary>
		public GPInvoiceExportViewModel(FormViewModel parent) : base(parent)
		{
			TestConnectionCommand = new TestExporterConnectionAsyncCommand(this) { IsEnabled = true };

			ExportSettings = new ExportSettings();
			ExportSettings.Name = GetExportName();
			_connectionTester =
				new ConnectionTester<TestGPConnectionResult>(ct => AsyncServiceClient.TestGPConnectionAsync(GPServer, GPDatabase, ct), TestConnectionTimeout);
			var userId = Parent.User?.Id;
			GPServer = "localhost";
			GPDatabase = string.Empty;
			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
			PayAccountNumber = string.Empty;
			BatchNameTemplate = string.Empty;
			RunSchedule = new RunScheduleViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId);
			ExportFieldMapping = new ExportFieldMappingViewModel();
			SetConnectionStatus(false);

			ExportFieldMapping.SetFieldsMapping(Parent.Model?.Fields, GPFields.Invoice_Fields, ExportSettings.FieldsMapping);
		}

		/// <summary>
		/// Copies ExportSettings into the bindable properties and rebuilds the summary texts.
		/// CleanTemp also calls it, so it must restore the form exactly as saved. If no step's Id
		/// equals StepFieldValue, SelectedStepName becomes null, and ValidateApprovalStep later
		/// rejects that.
		/// </summary>
		protected override void ApplySettings()
		{
			GPServer = ExportSettings.Server;
			GPDatabase = ExportSettings.Database;
			SelectedStepName = StepNames.FirstOrDefault(m => m.Id == ExportSettings.StepFieldValue);
			RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
			PayAccountNumber = ExportSettings.PayAccountNumber;
			BatchNameTemplate = ExportSettings.BatchNameTemplate;
			ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
			ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
			// For example, server "srv" and database "db" give "To db on srv".
			SyncItemConnectionText = $"To {GPDatabase} on {GPServer}";
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

			ExportFieldMapping.SetFieldsMapping(Parent.Model?.Fields, GPFields.Invoice_Fields, ExportSettings.FieldsMapping);
		}

		#region Properties

		#region Connection

		private string _gpServer;
		public string GPServer
		{
			get => _gpServer;
			set => ChangePropertyValue(ref _gpServer, value);
		}

		private string _gpDatabase;
		public string GPDatabase
		{
			get => _gpDatabase;
			set => ChangePropertyValue(ref _gpDatabase, value);
		}

		#endregion Connection

		#region EnableSync

		#region StepField

		public ObservableCollection<StepNameItem> StepNames { get; private set; }

		private StepNameItem _selectedStepName;
		public StepNameItem SelectedStepName
		{
			get => _selectedStepName;
			set => ChangePropertyValue(ref _selectedStepName, value);
		}

		#endregion StepField

		#region RepeatSchedule

		private RunScheduleViewModel _runSchedule;
		public RunScheduleViewModel RunSchedule
		{
			get => _runSchedule;
			set => ChangePropertyValue(ref _runSchedule, value);
		}
		private ErrorActionViewModel _errorAction;
		public ErrorActionViewModel ErrorAction
		{
			get => _errorAction;
			set => ChangePropertyValue(ref _errorAction, value);
		}
		#endregion RepeatSchedule


		#endregion EnableSync

		#region Status

		private bool _connectionStatus;
		public bool ConnectionStatus
		{
			get => _connectionStatus;
			set => ChangePropertyValue(ref _connectionStatus, value);
		}

		private string _connectionDescription;
		public string ConnectionDescription
		{
			get => _connectionDescription;
			set => ChangePropertyValue(ref _connectionDescription, value);
		}
		#endregion Status

		#region Settings

		private string _payAccountNumber;
		public string PayAccountNumber
		{
			get => _payAccountNumber;
			set => ChangePropertyValue(ref _payAccountNumber, value);
		}

		private string _batchNameTemplate;
		public string BatchNameTemplate
		{
			get => _batchNameTemplate;
			set => ChangePropertyValue(ref _batchNameTemplate, value);
		}

		#endregion Settings

		#region FieldMapping

		private ExportFieldMappingViewModel _exportFieldMapping;
		public ExportFieldMappingViewModel ExportFieldMapping
		{
			get => _exportFieldMapping;
			set => ChangePropertyValue(ref _exportFieldMapping, value);
		}

		#endregion FieldMapping

		#endregion Properties

		#region Methods

		#region ConfigCommands

		/// <summary>
		/// Checks run in order and stop at the first failure, and each failing helper shows its own
		/// message box, so the user sees one error at a time. A null ErrorAction counts as a
		/// failure because null != true.
		/// </summary>
		public override bool ValidateBeforeSave()
		{
			if (!ValidateFormFields())
				return false;

			if (!ValidateApprovalStep(SelectedStepName))
				return false;

			if (ErrorAction?.ValidateApprovalPerson() != true)
				return false;

			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
				return false;

			if (!ValidateAccountNumber())
				return false;

			if (!ExportFieldMapping.Validate())
				return false;

			return true;
		}

		/// <summary>
		/// Only emptiness is checked, after trimming: null, empty or whitespace-only values fail,
		/// and the format isn't examined.
		/// </summary>
		private bool ValidateAccountNumber()
		{
			var accountNum = PayAccountNumber?.Trim();

			string message = null;
			if (string.IsNullOrEmpty(accountNum))
				message = SyncText.GP_EmptyAccountNumber;

			if (message != null)
			{
				MessageBox.Show(message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Turns the form into the JSON settings that get saved. The account number and batch
		/// template are trimmed, matching what ValidateAccountNumber checked, and missing
		/// selections become null ids.
		/// </summary>
		protected override JsonSettings BuildConfig()
		{
			var config = new JsonSettings()
			{
				IntegrationType = JsonIntegrationType.InvoiceExport,
				Name = ExportSettings.Name,
				Server = GPServer,
				Database = GPDatabase,
				ExportSettings = new JsonExportSettings()
				{
					StepNo = SelectedStepName?.Id,
					ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
					ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
					PayAccountNumber = PayAccountNumber?.Trim(),
					BatchNameTemplate = BatchNameTemplate?.Trim(),
					FieldsMapping = JsonSettings.CreateFieldsMapping(ExportFieldMapping.GetMapping())
				}
			};

			// Schedule times are written into config.ExportSettings after the object is built.
			UpdateSchedule(config.ExportSettings, RunSchedule);

			return config;
		}
		#endregion ConfigCommands

		protected override bool IsExport => true;

		public override string CustomRunText => "Custom Export";
		#region TestConnection

		public TestExporterConnectionAsyncCommand TestConnectionCommand { get; }

		/// <summary>
		/// Entry point for the test command. When the server or database is blank it shows the
		/// validation message and skips the test; otherwise it tests with message boxes enabled.
		/// </summary>
		public Task TestConnectionAsync()
		{
			if (!ValidateFormFields())
				return Task.CompletedTask;

			return TestGPConnectionAsync();
		}

		/// <summary>
		/// Resets the status to offline, runs the probe, and marks the form online only when the
		/// result code is OK. A non-OK code is raised as an exception so it takes the same catch
		/// path as other errors. The catch shows the message through displayAction when one is
		/// given (its return value becomes the result), or else in a message box. It then logs the
		/// error and returns true unless displayAction returned false.
		/// </summary>
		private async Task<bool> TestGPConnectionAsync(bool showMessage = true, Func<string, bool> displayAction = null)
		{
			try
			{
				SetConnectionStatus(false);

				var result = await _connectionTester.TestConnectionAsync();

				// A cancelled result returns true with the status left offline, unless
				// ThrowIfTimeoutExceeded throws and sends it to the catch block.
				if (result.IsCancelled)
				{
					result.ThrowIfTimeoutExceeded();
					return true;
				}

				result.ThrowIfResultIsNull();

				var isConnected = result.Result.Code == TestGPConnectionResultCode.OK;
				// The status reflects the result code before any error is raised.
				SetConnectionStatus(isConnected);
				if (!isConnected)
					throw new Exception(result.Result.BuildGPErrorMessage());

				return true;
			}
			catch (Exception e)
			{
				var handled = true;
				if (showMessage)
				{
					if (displayAction != null)
						handled = displayAction(e.Message);
					else
						MessageBox.Show(e.Message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				}

				Logger.Error(e);
				return handled;
			}
		}
		#endregion TestConnection


		#region ButtonEvets

		/// <summary>
		/// Cancels any running connection test, then reapplies the saved settings to drop unsaved
		/// edits before the base cleanup runs.
		/// </summary>
		public override void CleanTemp()
		{
			_connectionTester.Cancel();
			ApplySettings();
			base.CleanTemp();
		}
		#endregion ButtonEvets

		#region Help

		/// <summary>
		/// Both server and database must be non-blank, and whitespace counts as missing. The
		/// message names whichever is missing, or uses a combined message when both are.
		/// </summary>
		private bool ValidateFormFields()
		{
			var isServerExists = !string.IsNullOrWhiteSpace(GPServer);
			var isDatabaseExists = !string.IsNullOrWhiteSpace(GPDatabase);
			string message = null;
			if (!isServerExists && !isDatabaseExists)
				message = SyncText.GP_FieldInvalidServerDatabase;
			else if (!isServerExists)
				message = SyncText.GP_FieldInvalidServer;
			else if (!isDatabaseExists)
				message = SyncText.GP_FieldInvalidDatabase;

			if (message != null)
			{
				MessageBox.Show(message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Without a server argument, the connected text is formatted with the literal "server".
		/// </summary>
		private void SetConnectionStatus(bool isOnline, string server = null)
		{
			ConnectionStatus = isOnline;
			ConnectionDescription = isOnline ? string.Format(SyncText.GP_ConnectedTo, server ?? "server") : SyncText.GP_Offline;
		}
		#endregion Help

		public override bool DropDownButtonVisible => false;
		#endregion Methods
	}

	#region Helper classes

	/// <summary>
	/// Entry for step drop-downs. Caption joins the id and name, so Id 3 with Name "Review" gives
	/// "3 Review".
	/// </summary>
	public class StepNameItem
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Caption => $"{Id} {Name}";

		/// <summary>
		/// Rejects a null step and any id below 2 (step 1, for example); ids of 2 and up pass. A
		/// failure shows an error box.
		/// </summary>
		public static bool ValidateApprovalStep(StepNameItem stepName)
		{
			var stepId = stepName?.Id;

			string message = null;
			if (stepId == null)
				message = SyncText.FieldInvalidNoSteps;
			else if (stepId < 2)
				message = SyncText.FieldInvalidStep;

			if (message != null)
			{
				MessageBox.Show(message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				return false;
			}

			return true;
		}
	}

	public class Time12Item
	{
		public int Hour { get; set; }
		/// <summary>
		/// Hour 0 shows as "12:00" and other hours as they are, so 7 gives "7:00". There is no
		/// AM/PM suffix, and values above 12 are not folded.
		/// </summary>
		public string Caption => $"{(Hour == 0 ? 12 : Hour)}:00";
	}

	public class PersonItem
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}
	#endregion Helper classes
}
