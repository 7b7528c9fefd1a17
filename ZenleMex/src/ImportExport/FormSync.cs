/*
 * Immutable description of one form sync as used for alerting: its id, form, integration type,
 * display name and configured alert recipient ids.
 */
using System;
using TalraVan.Models;
using TalraVan.Models.Import;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
    public class FormSync
    {
        public SyncId Id { get; }
        public int FormId { get; }
        public IntegrationType IntegrationType { get; }
        public string Name { get; }
        public IReadOnlyCollection<int> Managers { get; }

        public FormSync(SyncId id, int formId, IntegrationType integrationType, string name, IReadOnlyCollection<int> managers)
        {
            Id = id;
            FormId = formId;
            IntegrationType = integrationType;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // An empty collection is allowed; alert recipients then fall back to the form's
            // business owners.
            Managers = managers ?? throw new ArgumentNullException(nameof(managers));
        }
    }
}
