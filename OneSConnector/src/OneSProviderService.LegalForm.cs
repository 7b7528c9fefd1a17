using Connector;
using Connector.Interfaces;


namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
		/// <summary>
		/// Returns true only if a field was written; an unrecognised type writes nothing and
		/// returns false. Natural person and sole trader share one enum value and differ only by
		/// the sole-trader flag.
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
			ComObjectAccessor accessor = ComObjectAccessor.With(conn.Connection, null);
			ComObjectAccessor accessor2 = ComObjectAccessor.With(contractor, "Контрагент");
			object value = accessor.Get("Перечисления").Get("ЮридическоеФизическоеЛицо").Get(name).Value;
			bool flag = false;
			// Enum values are compared through their XML string form rather than as COM objects,
			// so an equal stored value causes no write.
			if (accessor.Call("XMLСтрока", new object[]
			{
			    accessor2.Get("ЮридическоеФизическоеЛицо").Value
			}).AsString() != accessor.Call("XMLСтрока", new object[]
			{
			    value
			}).AsString())
			{
				accessor2.Set("ЮридическоеФизическоеЛицо", value);
				flag = true;
			}
			// The sole-trader attribute is touched only when the catalog metadata defines it.
			bool asBool = !accessor.Get("Метаданные").Get("Справочники").Get("Контрагенты").Get("Реквизиты").Call("Найти", new object[]
			{
			    "ИндивидуальныйПредприниматель"
			}).IsEmpty;
			bool beProprietor = type == ContractorType.SoleProprietor;
			if (asBool && accessor2.Get("ИндивидуальныйПредприниматель").AsBool() != beProprietor)
			{
				accessor2.Set("ИндивидуальныйПредприниматель", beProprietor);
				flag = true;
			}
			return flag;
		}
	}
}
