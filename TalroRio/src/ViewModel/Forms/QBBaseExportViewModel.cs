/*
 * Adds two field selectors to the shared QB form view model, for where an export writes its
 * resulting transaction ID and reference number. Each selector is offered only the parent form's
 * numeric fields, and both constructors build them the same way after the base constructor has
 * run.
 */
using JetBrains.Annotations;
using TalraVan.Models;
using TalraVan.Models.Settings;
using TalroRio.ViewModel.Forms;

namespace TalroRio.ViewModel.Forms
{
	abstract class QBBaseExportViewModel : QBBaseViewModel
	{
		public QBBaseExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{
			// When Parent.Model is null, each selector is given a null field list.
			ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
			ResultRefNumber = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
		}

		public QBBaseExportViewModel(FormViewModel parent) : base(parent)
		{
			ResultTxnID = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
			ResultRefNumber = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Numeric);
		}

		FieldSelectorViewModel _resultTxnID;
		public FieldSelectorViewModel ResultTxnID
		{
			get => _resultTxnID;
			set => this.ChangePropertyValue(ref _resultTxnID, value);
		}

		FieldSelectorViewModel _resultRefNumber;
		public FieldSelectorViewModel ResultRefNumber
		{
			get => _resultRefNumber;
			set => this.ChangePropertyValue(ref _resultRefNumber, value);
		}
	}
}
