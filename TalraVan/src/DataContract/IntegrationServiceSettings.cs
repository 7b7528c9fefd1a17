/*
 * Defines a generic envelope for long-running calls, connection test results, connection settings
 * for several external systems, and field mappings. The AsyncOperation constructors set the status
 * from what is known: an id alone means the work is still running, while an id with an error
 * message or a result means it has finished. The extension classes turn a connection test result
 * into a localized message. They match its code to a SyncText template and fall back to a general
 * integration message for a null result or an unmatched code.
 */
using Connector.Client;
using TalraVan.Exceptions;
using TalraVan.Resources;
using System;
using System.CodeDom;
using System.Runtime.Serialization;

namespace TalraVan.DataContract
{
    [DataContract]
    public class AsyncOperation <T>
    {
        /// <summary>
        /// Id and Status use the default DataMember settings, so they are written even when they
        /// hold Guid.Empty or the enum's default.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public AsyncOperationStatus Status { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public T Result { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Leaves Id as Guid.Empty and Status at the enum's default, for callers that set the
        /// properties themselves.
        /// </summary>
        public AsyncOperation()
        {
            
        }

        public AsyncOperation(Guid id)
        {
            Id = id;
            Status = AsyncOperationStatus.InProgress;
        }
        
        /// <summary>
        /// A finished operation with ErrorMessage set and Result left at default signals failure.
        /// When T is string, a call with a Guid and a string binds to this constructor rather than
        /// the T overload, because C# prefers the non-generic parameter type. A string result must
        /// therefore go through the Result property or the named argument result.
        /// </summary>
        public AsyncOperation(Guid id, string errorMessage)
        {
            Id = id;
            ErrorMessage = errorMessage;
            Status = AsyncOperationStatus.Completed;
        }
        
        public AsyncOperation(Guid id, T result)
        {
            Id = id;
            Result = result;
            Status = AsyncOperationStatus.Completed;
        }
    }
    
    [DataContract]
    public class TestGPConnectionResult
    {
        [DataMember(EmitDefaultValue = false)]
        public TestGPConnectionResultCode Code { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }
    }

    public static class TestGPConnectionResultExtension
    {
        /// <summary>
        /// As an extension method it can be called on a null result; that case skips the switch and
        /// yields the general message with an empty detail.
        /// </summary>
        public static string BuildGPErrorMessage(this TestGPConnectionResult result)
        {
            if (result != null)
            {
                switch (result.Code)
                {
                    case TestGPConnectionResultCode.ConnectFailed:
                        // These two codes embed result.Message into the template; a null Message
                        // is formatted as an empty string.
                        return String.Format(SyncText.GP_ErrorConnection, result.Message);
                    case TestGPConnectionResultCode.LoginFailed:
                        return String.Format(SyncText.GP_ErrorLogin, result.Message);
                    case TestGPConnectionResultCode.eConnectFailed:
                        // This code returns a fixed text, so result.Message is dropped.
                        return SyncText.GP_ErrorEConnect;
                }
            }
            // Reached for a null result or for any other code; the message is still appended when
            // present.
            return String.Format(SyncText.GP_ErrorIntegration, result?.Message ?? "");
        }
    }

    public static class TestConnectionResultExtension
    {
        public static string BuildSAPErrorMessage(this TestConnectionResult result)
        {
            if (result != null)
            {
                switch (result.Code)
                {
                    case TestConnectionResultCode.Failed:
                        return String.Format(SyncText.SAP_ErrorConnection, result.Message);
                }
            }
            return String.Format(SyncText.SAP_ErrorIntegration, result?.Message ?? "");
        }

        /// <summary>
        /// Produces the same texts as BuildSAPErrorMessage, using the SAP_ templates.
        /// </summary>
        public static string BuildSAPB1ErrorMessage(this TestConnectionResult result)
        {
            if (result != null)
            {
                switch (result.Code)
                {
                    case TestConnectionResultCode.Failed:
                        return String.Format(SyncText.SAP_ErrorConnection, result.Message);
                }
            }
            return String.Format(SyncText.SAP_ErrorIntegration, result?.Message ?? "");
        }

        public static string BuildDorraRioErrorMessage(this TestConnectionResult result)
        {
            if (result != null)
            {
                switch (result.Code)
                {
                    case TestConnectionResultCode.Failed:
                        return String.Format(SyncText.DorraRio_ErrorConnection, result.Message);
                }
            }
            return String.Format(SyncText.DorraRio_ErrorIntegration, result?.Message ?? "");
        }

        /// <summary>
        /// Takes the derived TestSLConnectionResult but switches on the shared
        /// TestConnectionResultCode, so only Failed gets the connection-specific text.
        /// </summary>
        public static string BuildSLErrorMessage(this TestSLConnectionResult result)
        {
            if (result != null)
            {
                switch (result.Code)
                {
                    case TestConnectionResultCode.Failed:
                        return String.Format(SyncText.SL_ErrorConnection, result.Message);
                }
            }
            return String.Format(SyncText.SL_ErrorIntegration, result?.Message ?? "");
        }
    }

    [DataContract]
    public class GPSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DataBase { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BatchTemplateName { get; set; }

        /// <summary>
        /// False is the default and is omitted, so an absent member and an explicit false read back
        /// the same.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool ImportOpenPOLinesOnly { get; set; }
    }

    [DataContract]
    public class SAPConnectionSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ClientId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SystemId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string InstanceNo { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CostCenterId { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool RequestLogging { get; set; }
    }

    [DataContract]
    public class SAPB1ConnectionSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string UserLogin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UserPassword { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int? ServerType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Server { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyDB { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SAPb1AppVesion AppVersion { get; set; }

        /// <summary>
        /// Not nullable, unlike the PratformBitness members elsewhere, so after a round trip an
        /// unset value cannot be told apart from the enum's default.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PlatformBitness PlatformBitness { get; set; }
    }

    [DataContract]
    public class DorraRioConnectionSettings
    {
        [DataMember(EmitDefaultValue = false)]
        public string ServerUrl { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string APIKey { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ClientID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyCode { get; set; }
    }

    [DataContract]
    public class ExternalSourceMapping
    {
        /// <summary>
        /// Table and TableField are written even when null; only ConstantValue is dropped when
        /// unset.
        /// </summary>
        [DataMember]
        public int FieldId { get; set; }

        [DataMember]
        public string Table { get; set; }

        [DataMember]
        public string TableField { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ConstantValue { get; set; }
    }

    [DataContract]
    public class CustomFieldMapping
    {
        /// <summary>
        /// Pairs a string external field id with an integer field id; both are always written.
        /// </summary>
        [DataMember]
        public string ExternalFieldId { get; set; }

        [DataMember]
        public int LorlerexFieldId { get; set; }
    }

    [DataContract]
    public class TestConnectionResult
    {
        [DataMember(EmitDefaultValue = false)]
        public TestConnectionResultCode Code { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
