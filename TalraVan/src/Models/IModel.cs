/*
 * Members shared by synchronizable items: identity, last sync time, a status message with info and
 * help link, an auto-sync flag and connection status.
 */
using System;

namespace TalraVan.Models
{
    public interface IModel
    {
        int? Id { get; set; }

        string Name { get; set; }

        DateTime LastSync { get; set; }

        MessageType MessageType { get; set; }

        string Info { get; set; }

        string HelpUrl { get; set; }

        bool AutoSync { get; set; }

        bool ConnectionStatus { get; set; }
    }
}
