/*
 * Data contracts for two JSON payloads read with DataContract serialization. RecordDetails holds
 * one record's detail as the map page stores it, and the tests write it with
 * DataContractJsonSerializer, either as a single object or as a list. LocationQueryResponse, with
 * ResourceSet, Location and Point nested inside it, holds the geocoding answer. Each property name
 * is the JSON member name, so the lowercase names must match the response exactly.
 */
using System;
using System.Runtime.Serialization;


namespace Microsoft.Crm.Sdk.Samples
{
        #region record detail
        // The record detail that the map page keeps as JSON in bzmap_otheroperation.bzmap_recorddetail.
        [DataContract]
        public class RecordDetails
        {
            [DataMember]
            public Guid RecordId { get; set; }
            [DataMember]
            public string RecordName { get; set; }
            [DataMember]
            public string SchemaName { get; set; }
            [DataMember]
            public string EntityDisplayName { get; set; }
            /// <summary>
            /// Held as text, unlike UserId; the tests fill it with a user's Guid converted to a
            /// string.
            /// </summary>
            [DataMember]
            public string AssignToUserId { get; set; }
            [DataMember]
            public string AssignToUserName { get; set; }
            [DataMember]
            public string AssignByUserName { get; set; }
            [DataMember]
            public Guid UserId { get; set; }
            [DataMember]
            public Guid TemplateId { get; set; }
        }
        #endregion

        #region location query response
        // The geocoding service's JSON answer, read after "__type" is renamed.
        [DataContract]
        public class LocationQueryResponse
        {
            [DataMember]
            public string authenticationResultCode { get; set; }
            /// <summary>
            /// The stub sends this empty in its InvalidCredentials answer and with exactly one set
            /// otherwise.
            /// </summary>
            [DataMember]
            public ResourceSet[] resourceSets { get; set; }
        }

        [DataContract]
        public class ResourceSet
        {
            /// <summary>
            /// The stub sets this to the length of resources, so it is 0 when no place matches and
            /// 1 otherwise.
            /// </summary>
            [DataMember]
            public long estimatedTotal { get; set; }
            [DataMember]
            public Location[] resources { get; set; }
        }

        [DataContract]
        public class Location
        {
            [DataMember]
            public Point point { get; set; }
            /// <summary>
            /// In the stub's answers this is High, Medium or Low.
            /// </summary>
            [DataMember]
            public string confidence { get; set; }
        }

        [DataContract]
        public class Point
        {
            // Latitude first, then longitude.
            [DataMember]
            public double[] coordinates { get; set; }
        }
        #endregion
}
