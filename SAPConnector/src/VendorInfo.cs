/*
 * Plain vendor record holding a number, a name and a type as strings.
 */
using System;
using Connector;

namespace SAPConnector
{
    class VendorInfo {
        public string No { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
