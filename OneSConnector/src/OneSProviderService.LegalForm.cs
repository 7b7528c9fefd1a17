/*
 * Sets a contractor object's legal-form enumeration value and, where the contractor catalog
 * defines it, its sole-proprietor flag to match a ContractorType, then reports whether anything
 * was written.
 */
using Connector;
using Connector.Interfaces;


namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
		/// <summary>
		/// Returns true only when at least one attribute was set; any other contractor type returns
		/// false without touching the object.
		/// </summary>
		private static bool ApplyLegalForm(IOneSConnection conn, object contractor, ContractorType type)
		{
			string name;
			if (type == ContractorType.LegalPerson)
			{
				name = "ЮридическоеЛицо";
			}
			else if (type == ContractorType.NaturalPerson || type == ContractorType.SoleProprietor)
			{
				name = "ФизическоеЛицо";
			}
			else
			{
				return false;
			}
			ComObjectAccessor com = ComObjectAccessor.With(conn.Connection, null);
			ComObjectAccessor card = ComObjectAccessor.With(contractor, "Контрагент");
			object legalForm = com.Get("Перечисления").Get("ЮридическоеФизическоеЛицо").Get(name).Value;
			bool changed = false;
			// The current and target values are compared by their XML string forms, so the check
			// does not depend on comparing COM object references.
			if (com.Call("XMLСтрока", new object[]
			{
			    card.Get("ЮридическоеФизическоеЛицо").Value
			}).AsString() != com.Call("XMLСтрока", new object[]
			{
			    legalForm
			}).AsString())
			{
				card.Set("ЮридическоеФизическоеЛицо", legalForm);
				changed = true;
			}
			// The proprietor flag is read and written only when the contractor catalog's metadata
			// defines that attribute.
			bool hasProprietorAttribute = !com.Get("Метаданные").Get("Справочники").Get("Контрагенты").Get("Реквизиты").Call("Найти", new object[]
			{
			    "ИндивидуальныйПредприниматель"
			}).IsEmpty;
			// Natural persons get false here, so a sole proprietor reclassified as a natural
			// person has the flag cleared.
			bool beProprietor = type == ContractorType.SoleProprietor;
			if (hasProprietorAttribute && card.Get("ИндивидуальныйПредприниматель").AsBool() != beProprietor)
			{
				card.Set("ИндивидуальныйПредприниматель", beProprietor);
				changed = true;
			}
			return changed;
		}
	}
}
