using Bridevel.Data;

namespace AlviRio
{
    /// <summary>A setting object as Helpers.GetSettingObject returns it (implemented by Setting).</summary>
    public interface ISetting
    {
        void Load(string name);
        void Save();
        DataRow NewSettingRow(string name, string setting);
    }

    /// <summary>A column catalog as Helpers.IsSiteAware uses it (implemented by CatalogColumn).</summary>
    public interface ICatalogColumn
    {
        void Prepare();
        void Execute();
        DataRow NewInputRow(string dataspaceName, string tableName);
    }

    /// <summary>Body format of an OutgoingMail message.</summary>
    public enum OutgoingMailFormat
    {
        Text,
        HTML
    }
}
