/*
 * Nested data holders for the provider service: agreement records with an id, optional date and
 * name, and contractor records with three name strings and an address. They hold values only, with
 * no checks or defaults.
 */
using System;

using Connector;
using Connector.Interfaces;

using Microsoft.CSharp.RuntimeBinder;

using BindingFlags = System.Reflection.BindingFlags;

namespace OneSConnector
{   
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// Private, so only code inside OneSProviderService can use it.
        /// </summary>
        private class AgreementInfo
        {
            public string Id
            {
                get;
                set;
            }

            /// <summary>
            /// Nullable, so a missing date reads as null rather than DateTime.MinValue.
            /// </summary>
            public DateTime? Date
            {
                get;
                set;
            }

            public string Name
            {
                get;
                set;
            }
        }

        internal class ContractorAddress
        {
            public string View
            {
                get;
                set;
            }

            public string JsonValue
            {
                get;
                set;
            }
        }

        internal class ContractorInfo
        {
            public string ContractorName
            {
                get;
                set;
            }

            public string FullName
            {
                get;
                set;
            }

            public string ShortName
            {
                get;
                set;
            }

            /// <summary>
            /// Stays null until assigned, so check it before reading View or JsonValue.
            /// </summary>
            public ContractorAddress Address
            {
                get;
                set;
            }
        }
    }
}
