/*
 * Defines the record that describes one network adapter and the connection it carries, such as
 * Wi-Fi radio data, traffic counters and adapter identity. Newtonsoft.Json writes each value under
 * a short numeric key rather than its property name. Equality, hashing and the text form all cover
 * the same 25 values, in the same order, and leave out the DateTime stamp. Because of that, two
 * readings taken at different times but with identical values compare equal.
 */
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.Network
{
    /// <summary>
    /// The key "7.26" is given to the attribute as a literal string, unlike the outage class, which
    /// uses a named constant.
    /// </summary>
    [DataClassKey("7.26")]
    public class NetworkDataClass : DataClass, IDetectable
    {
        /// <summary>
        /// JSON names are the numbers "1" to "25", not property names, so renaming a property
        /// leaves serialized data unchanged, but renumbering or reusing a key changes it.
        /// </summary>
        [JsonProperty("1")]
        public string Detected { get; set; }

        [JsonProperty("2")]
        public string Description { get; set; }

        [JsonProperty("3")]
        public string Name { get; set; }

        [JsonProperty("4")]
        public string Type { get; set; }

        [JsonProperty("5")]
        public string Status { get; set; }

        [JsonProperty("6")]
        public long NominalSpeed { get; set; }

        [JsonProperty("7")]
        public long BytesReceived { get; set; }

        [JsonProperty("8")]
        public long BytesSent { get; set; }

        [JsonProperty("9")]
        public string RouterName { get; set; }

        [JsonProperty("10")]
        public string RouterCompany { get; set; }

        [JsonProperty("11")]
        public string SSID { get; set; }

        [JsonProperty("12")]
        public string Security { get; set; }

        [JsonProperty("13")]
        public int SignalStrength { get; set; }

        [JsonProperty("14")]
        public uint TxRate { get; set; }

        [JsonProperty("15")]
        public uint RxRate { get; set; }

        [JsonProperty("16")]
        public string RadioType { get; set; }

        [JsonProperty("17")]
        public uint Channel { get; set; }

        [JsonProperty("18")]
        public string NetworkEncryption { get; set; }

        /// <summary>
        /// Starts as "NotConnected" instead of null, so a record whose state is never set still
        /// serializes, prints and compares with that text.
        /// </summary>
        [JsonProperty("19")]
        public string NetworkState { get; set; } = "NotConnected";

        [JsonProperty("20")]
        public string PnPDeviceId { get; set; }

        /// <summary>
        /// This property and the four after it start as "NA" rather than null, so unset adapter
        /// details appear as "NA" in ToString and in JSON.
        /// </summary>
        [JsonProperty("21")]
        public string Manufacturer { get; set; } = "NA";

        [JsonProperty("22")]
        public string NetConnectionID { get; set; } = "NA";

        [JsonProperty("23")]
        public string PhysicalAdapter { get; set; } = "NA";

        [JsonProperty("24")]
        public string AdapterType { get; set; } = "NA";

        [JsonProperty("25")]
        public string ProductName { get; set; } = "NA";

        /// <summary>
        /// The DateTime override carries no JsonProperty key and is not used by Equals, GetHashCode
        /// or ToString.
        /// </summary>
        public override string ClassVersion => "2.0";
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The Description value also serves as the record's ID, so two adapters with the same
        /// description share an ID even when other values differ.
        /// </summary>
        public string ID => Description;

        public override string ToString()
        {
            // Joins all 25 values in key order with "; " between them. A null string becomes
            // empty, so a field's position stays fixed.
            return Detected + "; " + Description + "; " + Name + "; " + Type + "; " + Status + "; " + NominalSpeed + "; " + BytesReceived + "; " + BytesSent + "; " + RouterName + "; " + RouterCompany + "; " + SSID + "; " + Security + "; " + SignalStrength + "; " + TxRate + "; " + RxRate + "; " + RadioType + "; " + Channel + "; " + NetworkEncryption + "; " + NetworkState + "; " + PnPDeviceId + "; " + Manufacturer + "; " + NetConnectionID + "; " + PhysicalAdapter + "; " + AdapterType + "; " + ProductName;
        }

        protected bool Equals(NetworkDataClass other)
        {
            // Strings are compared ordinally and case-sensitively, and null equals only null.
            // DateTime is not compared.
            return string.Equals(Detected, other.Detected) && string.Equals(Description, other.Description) && string.Equals(Name, other.Name) && string.Equals(Type, other.Type) && string.Equals(Status, other.Status) && NominalSpeed == other.NominalSpeed && BytesReceived == other.BytesReceived && BytesSent == other.BytesSent && string.Equals(RouterName, other.RouterName) && string.Equals(RouterCompany, other.RouterCompany) && string.Equals(SSID, other.SSID) && string.Equals(Security, other.Security) && SignalStrength == other.SignalStrength && TxRate == other.TxRate && RxRate == other.RxRate && string.Equals(RadioType, other.RadioType) && Channel == other.Channel && string.Equals(NetworkEncryption, other.NetworkEncryption) && string.Equals(NetworkState, other.NetworkState) && string.Equals(PnPDeviceId, other.PnPDeviceId) && string.Equals(Manufacturer, other.Manufacturer) && string.Equals(NetConnectionID, other.NetConnectionID) && string.Equals(PhysicalAdapter, other.PhysicalAdapter) && string.Equals(AdapterType, other.AdapterType) && string.Equals(ProductName, other.ProductName);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a subclass never equals a base
            // instance even with identical values.
            if (obj.GetType() != GetType()) return false;
            return Equals((NetworkDataClass)obj);
        }

        public override int GetHashCode()
        {
            // Folds each field into the running value as hash*397 XOR fieldHash, in the same order
            // as Equals. The first string fields use 0 for null, while RadioType onward use 0 for
            // null or empty. Equal objects still hash alike because Equals needs identical
            // strings.
            unchecked { var hashCode = (Detected != null ? Detected.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0); hashCode = (hashCode * 397) ^ NominalSpeed.GetHashCode(); hashCode = (hashCode * 397) ^ BytesReceived.GetHashCode(); hashCode = (hashCode * 397) ^ BytesSent.GetHashCode(); hashCode = (hashCode * 397) ^ (RouterName != null ? RouterName.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (RouterCompany != null ? RouterCompany.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (SSID != null ? SSID.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (Security != null ? Security.GetHashCode() : 0); hashCode = (hashCode * 397) ^ SignalStrength; hashCode = (hashCode * 397) ^ TxRate.GetHashCode(); hashCode = (hashCode * 397) ^ RxRate.GetHashCode(); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(RadioType) ? RadioType.GetHashCode() : 0); hashCode = (hashCode * 397) ^ Channel.GetHashCode(); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(NetworkEncryption) ? NetworkEncryption.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(NetworkState) ? NetworkState.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(PnPDeviceId) ? PnPDeviceId.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(Manufacturer) ? Manufacturer.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(NetConnectionID) ? NetConnectionID.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(PhysicalAdapter) ? PhysicalAdapter.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(AdapterType) ? AdapterType.GetHashCode() : 0); hashCode = (hashCode * 397) ^ (!string.IsNullOrEmpty(ProductName) ? ProductName.GetHashCode() : 0); return hashCode; }
        }
    }
}
