/*
 * Checks whether an existing document matches new data by its non-blank comment and its
 * contractor's name, treating any failure while reading the dynamic members as no match.
 */
using System;
using System.Collections.Concurrent;
using Connector.Interfaces;
using Connector.Server;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        private bool IsDocumentTheSame(dynamic oldDocument, string comment, dynamic contractor)
        {
            if (oldDocument == null)
            {
                return false;
            }

            try
            {
                // A blank comment never matches, so documents without a comment are never treated
                // as the same.
                if (string.IsNullOrWhiteSpace(comment) || oldDocument.Комментарий != comment)
                {
                    return false;
                }

                if (oldDocument.Контрагент.Наименование != contractor.Наименование)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // A missing member or a null Контрагент throws at runtime; the error is logged and
                // the documents count as different.
                EventLogger.WriteError($"Failed to compare documents.\r\n{ex}");
                return false;
            }
        }
    }
}
