using TalroRio.Commands;
using TalroRio.ViewModel.Forms;
using TalraVan.DataContract;
using TalraVan.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace TalroRio.ViewModel
{
	/// <summary>
	/// Маппинг произвольного поля.
	/// </summary>
	class CustomFieldMappingViewModel : NoParentBaseViewModel
	{
		/// <summary>
		/// Идентификатор поля в бд.
		/// </summary>
		private string _externalFieldId;

		/// <summary>
		/// Создает экземпляр класса CustomFieldMappingViewModel.
		/// </summary>
		/// <param name="owner">Владелец.</param>
		/// <param name="formFields">Форма.</param>
		public CustomFieldMappingViewModel(CustomFieldsMappingViewModel owner, List<FieldMetaData> formFields)
		{
			// The item removes itself through its owner, so the owner's list is the only place it
			// lives; the command is enabled from the start.
			RemoveCommand = new Command(e => owner.RemoveItem(this)) { IsEnabled = true };
			// Only text-type form fields can be chosen for a custom mapping.
			FieldSelector = new FieldSelectorViewModel(formFields, m => m.FieldType == FieldTypeId.Text, null);
		}

		/// <summary>
		/// Идентификатор поля в бд.
		/// </summary>
		public string ExternalFieldId
		{
			get { return _externalFieldId; }
			set { ChangePropertyValue(ref _externalFieldId, value); }
		}
		/// <summary>
		/// Выбранное поле в форме.
		/// </summary>
		public FieldSelectorViewModel FieldSelector { get; }

		/// <summary>
		/// Команда удаления элемента ввода
		/// </summary>
		public Command RemoveCommand { get; }

		/// <summary>
		/// Флаг наличия идентификатора. 
		/// True - если импорт по идентификатору.
		/// </summary>
		public bool HasIdentifier
		{
			// Whitespace-only input counts as no identifier, the same as null or empty.
			get { return !string.IsNullOrWhiteSpace(ExternalFieldId); }
		}

		/// <summary>
		/// Флаг частичного ввода данных.
		/// </summary>
		public bool IsFilledPartially
		{
			// True when exactly one side is filled. An identifier with no mapped field, or a
			// mapped field with no identifier, is partial. Both filled or both empty is not.
			get { return HasIdentifier ^ FieldSelector.GetMappedField().HasValue; }
		}

		/// <summary>
		/// Получает описание маппинга.
		/// </summary>
		public string Identifier
		{
			// Prefers the external identifier and falls back to the selected field's name. The
			// result is null when neither is set.
			get { return HasIdentifier ? ExternalFieldId : FieldSelector.SelectedField?.Name; }
		}

		/// <summary>
		/// Получает маппинг.
		/// </summary>
		/// <returns>Маппинг.</returns>
		public CustomFieldMapping GetMapping()
		{
			// A row with no mapped form field yields no mapping, even when an external identifier
			// was entered.
			var lorlerexFieldId = FieldSelector.GetMappedField();
			// The identifier is trimmed on the way out, so surrounding spaces never reach the
			// saved mapping. A null identifier stays null.
			return lorlerexFieldId.HasValue ? new CustomFieldMapping { ExternalFieldId = ExternalFieldId?.Trim(), LorlerexFieldId = lorlerexFieldId.Value } : null;
		}

	}

	/// <summary>
	/// Модель сопоставление полей для экспорта.
	/// </summary>
	class ExportFieldMappingViewModel : NoParentBaseViewModel
	{
		/// <summary>
		/// Сопоставление.
		/// </summary>
		private ExternalFieldsExportMappingListViewModel _fieldsMappingModel;

		/// <summary>
		/// Создает экземпляр класса ExportFieldMappingViewModel.
		/// </summary>
		public ExportFieldMappingViewModel()
		{ }

		/// <summary>
		/// Сопоставление.
		/// </summary>
		public ExternalFieldsExportMappingListViewModel FieldsMappingModel
		{
			get { return _fieldsMappingModel; }
			set { ChangePropertyValue(ref _fieldsMappingModel, value); }
		}

		/// <summary>
		/// Задает маппинг.
		/// </summary>
		/// <param name="formFields">Форма.</param>
		/// <param name="exportFields">Экспортируемые поля.</param>
		/// <param name="mapping">Текущий маппинг.</param>
		/// <param name="isConstantAllowed">True - константы разрешены.</param>
		public void SetFieldsMapping(List<FieldMetaData> formFields, ExtSourceField[] exportFields,
			ExternalSourceMapping[] mapping, bool isConstantAllowed = false, bool shouldSort = true)
		{
			// Sorting is by Table and then by Description, so fields of one table stay together.
			// The flag is also passed to the list model below.
			var fields = shouldSort ? exportFields.OrderBy(m => m.Table).ThenBy(m => m.Description).ToArray() : exportFields;
			FieldsMappingModel = new ExternalFieldsExportMappingListViewModel(formFields, fields, mapping, isConstantAllowed, shouldSort);
		}

		/// <summary>
		/// Получает маппинг.
		/// </summary>
		/// <returns>Маппинг.</returns>
		public ExternalSourceMapping[] GetMapping()
		{
			// Rows whose GetMapping returns null are left out, so the result can be shorter than
			// the field list or empty.
			return FieldsMappingModel.Fields
				.Select(m => m.GetMapping())
				.Where(m => m != null).ToArray();
		}

		/// <summary>
		/// Проверяет маппинг полей.
		/// </summary>
		public bool Validate()
		{
			// A required field counts as unmapped exactly when its row produces no mapping. Its
			// Name is what the user sees in the message.
			var unmappedRequiredFields = FieldsMappingModel.Fields
				.Where(m => m.IsRequired && m.GetMapping() == null).Select(m => m.Name).ToArray();

			// Shows the error dialog itself and returns false when anything is missing.
			return MappingViewModelCommon.CheckRequiredMapping(unmappedRequiredFields);
		}
	}

	/// <summary>
	/// Модель сопоставление полей для импорта.
	/// </summary>
	class ImportFieldMappingViewModel : NoParentBaseViewModel
	{
		/// <summary>
		/// Сопоставление.
		/// </summary>
		private ExternalFieldsMappingListViewModel _fieldsMappingModel;

		/// <summary>
		/// Создает экземпляр класса ImportFieldMappingViewModel.
		/// </summary>
		public ImportFieldMappingViewModel()
		{
		}

		/// <summary>
		/// Пропустить сортировку полей.
		/// </summary>
		public bool SkipFieldsOrder { get; set; }

		/// <summary>
		/// Сопоставление.
		/// </summary>
		public ExternalFieldsMappingListViewModel FieldsMappingModel
		{
			get { return _fieldsMappingModel; }
			set { ChangePropertyValue(ref _fieldsMappingModel, value); }
		}

		/// <summary>
		/// Задает маппинг.
		/// </summary>
		/// <param name="formFields">Форма.</param>
		/// <param name="importFields">Импортируемые поля.</param>
		/// <param name="mapping">Текущий маппинг.</param>
		public void SetFieldsMapping(List<FieldMetaData> formFields, IEnumerable<ExtSourceField> importFields, 
			ExternalSourceMapping[] mapping)
		{
			// SkipFieldsOrder must be set before this call; changing it afterwards does not
			// reorder an existing model.
			var fields = !SkipFieldsOrder ? 
				importFields.OrderBy(m => m.Table).ThenBy(m => m.Description) : importFields;
			
			// The sequence is passed unmaterialised, so the sorting runs when the list model
			// enumerates it.
			FieldsMappingModel = new ExternalFieldsMappingListViewModel(formFields, fields, mapping);
		}

		/// <summary>
		/// Получает маппинг.
		/// </summary>
		/// <returns>Маппинг.</returns>
		public ExternalSourceMapping[] GetMapping()
		{
			// Only rows with a current mapping are kept. Each is copied into a new
			// ExternalSourceMapping with just FieldId, Table and TableField.
			return
				FieldsMappingModel.Fields.Where(m => m.CurrentMapping != null)
					.Select(m => m.CurrentMapping)
					.Select(m => new ExternalSourceMapping
					{
						FieldId = m.FieldId,
						Table = m.Table,
						TableField = m.TableField
					})
					.ToArray();
		}

		/// <summary>
		/// Проверяет маппинг полей.
		/// </summary>
		public bool Validate()
		{
			// Required fields come from SourceFields rather than from the rows.
			var importFields = FieldsMappingModel.SourceFields.Where(m => m.IsRequired).ToArray();
			var mapping = GetMapping();
			// A required field is satisfied when some mapping has the same Table and TableField
			// pair, whatever its FieldId. Unsatisfied fields are reported by Description.
			var unmappedRequiredFields = importFields.ToArray().Where(m => 
				!mapping.Any(x => x.Table == m.Table && x.TableField == m.TableField))
				.Select(m => m.Description).ToArray();

			return MappingViewModelCommon.CheckRequiredMapping(unmappedRequiredFields);
		}

	}

	/// <summary>
	/// Маппинг.
	/// </summary>
	public static class MappingViewModelCommon
	{
		/// <summary>
		/// Проверяет правильность заполнения маппинга.
		/// </summary>
		/// <param name="unmappedRequiredFields">Незаполненные поля.</param>
		public static bool CheckRequiredMapping(string[] unmappedRequiredFields)
		{
			// Null is rejected. An empty array is the valid "nothing missing" case.
			if (unmappedRequiredFields == null)
				throw new ArgumentNullException(nameof(unmappedRequiredFields));

			if (unmappedRequiredFields.Any())
			{
				// One name uses the singular message. Several names are quoted and comma-joined,
				// for example 'A', 'B'.
				var message = unmappedRequiredFields.Length == 1
					? string.Format(TalraVan.Resources.SyncText.RequiredFieldUnmapped,
						"'" + unmappedRequiredFields.First() + "'")
					: string.Format(TalraVan.Resources.SyncText.RequiredFieldsUnmapped,
						string.Join(", ", unmappedRequiredFields.Select(m => "'" + m + "'")));
				// This is a modal dialog, so validation blocks until the user closes it.
				MessageBox.Show(message,
					TalraVan.Resources.SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);

				return false;
			}
			// Returns true with no dialog when every required field is mapped.
			return true;
		}
	}

	/// <summary>
	/// Настройки параметров прокси-сервера.
	/// </summary>
	class ProxySettingsViewModel : NoParentBaseViewModel
	{
		/// <summary>
		/// URL-адрес датацентра.
		/// </summary>
		private string _datacenterAddress;

		/// <summary>
		/// Схема.
		/// </summary>
		private string _scheme;

		/// <summary>
		/// True - использовать прокси-сервер, иначе - не использовать.
		/// </summary>
		private bool _useProxyServer;

		/// <summary>
		/// Сервер.
		/// </summary>
		private string _server;

		/// <summary>
		/// Порт.
		/// </summary>
		private string _port;

		/// <summary>
		/// Логин пользователя.
		/// </summary>
		private string _userLogin;

		/// <summary>
		/// Пароль пользователя.
		/// </summary>
		private string _userPassword;

		/// <summary>
		/// Флаг наличия ошибки значения сервера.
		/// </summary>
		private bool _invalidServerValue;

		/// <summary>
		/// Флаг наличия ошибки значения порта.
		/// </summary>
		private bool _invalidPortValue;

		/// <summary>
		/// Флаг наличия ошибки значения логина.
		/// </summary>
		private bool _invalidUserLoginValue;

		/// <summary>
		/// Флаг наличия ошибки значения схема.
		/// </summary>
		private bool _invalidSchemaValue;

		/// <summary>
		/// Создает экземпляр класса ProxySettingsViewModel.
		/// </summary>
		public ProxySettingsViewModel()
		{
		}

		/// <summary>
		/// True - использовать прокси-сервер, иначе - не использовать.
		/// </summary>
		public bool UseProxyServer
		{
			get { return _useProxyServer; }
			set { ChangePropertyValue(ref _useProxyServer, value); }
		}

		/// <summary>
		/// URL-адрес датацентра.
		/// </summary>
		public string DatacenterAddress
		{
			get { return _datacenterAddress; }
			set { ChangePropertyValue(ref _datacenterAddress, value); }
		}

		/// <summary>
		/// Схема.
		/// </summary>
		public string Scheme
		{
			get { return _scheme; }
			set { ChangePropertyValue(ref _scheme, value); }
		}

		/// <summary>
		/// Сервер.
		/// </summary>
		public string Server
		{
			get { return _server; }
			set { ChangePropertyValue(ref _server, value); }
		}

		/// <summary>
		/// Флаг наличия ошибки значения сервера.
		/// </summary>
		public bool InvalidServerValue
		{
			get { return _invalidServerValue; }
			set { ChangePropertyValue(ref _invalidServerValue, value); }
		}


		/// <summary>
		/// Port
		/// </summary>
		public string Port
		{
			get { return _port; }
			set { ChangePropertyValue(ref _port, value); }
		}

		/// <summary>
		/// Флаг наличия ошибки значения порта.
		/// </summary>
		public bool InvalidPortValue
		{
			get { return _invalidPortValue; }
			set { ChangePropertyValue(ref _invalidPortValue, value); }
		}

		/// <summary>
		/// Логин пользователя.
		/// </summary>
		public string UserLogin
		{
			get { return _userLogin; }
			set { ChangePropertyValue(ref _userLogin, value); }
		}

		/// <summary>
		/// Флаг наличия ошибки значения логина.
		/// </summary>
		public bool InvalidUserLoginValue
		{
			get { return _invalidUserLoginValue; }
			set { ChangePropertyValue(ref _invalidUserLoginValue, value); }
		}

		/// <summary>
		/// Флаг наличия ошибки значения схемы.
		/// </summary>
		public bool InvalidSchemaValue
		{
			get { return _invalidSchemaValue; }
			set { ChangePropertyValue(ref _invalidSchemaValue, value); }
		}

		/// <summary>
		/// Пароль пользователя.
		/// </summary>
		public string UserPassword
		{
			get { return _userPassword; }
			set { ChangePropertyValue(ref _userPassword, value); }
		}

	}
}
