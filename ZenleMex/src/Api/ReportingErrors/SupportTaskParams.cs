/*
 * Collects what a support task needs: a resource caption, the responsible user id from default
 * settings, and the caller's attachment ids.
 */
using TalraVan.Resources;
using ZenleMex.AppSettings;

namespace ZenleMex.Api.ReportingErrors
{
    public class SupportTaskParams
    {
        public SupportTaskParams(string[] attach)
        {
            Text = SyncText.SupportTaskCaption;
            // Copied once at construction, so later changes to the setting don't reach an existing
            // instance.
            ResponsibleId = AppSettings.Settings.Default.SupportId;
            AttachmentIds = attach;
        }

        public string Text { get; private set; }
        public string[] AttachmentIds { get; set; }
        public int? ResponsibleId { get; private set; }
    }
}
