/*
 * Builds the request bodies the add-in sends to the service. Each subclass constructor fixes the
 * verb and path and fills only the payload fields that request needs. Because every payload field
 * ignores null, Json.NET leaves unset fields out. For example, new KirosSubscribeActionObject("x")
 * gives
 * {"verb":"SUBSCRIBE","path":"/api/v1/integration/sdk/action","payload":{"instanceGuid":"x"}}.
 */
using System;
using Newtonsoft.Json;

namespace LogiOffice
{
    /// <summary>
    /// A request to the service: {"verb":..., "path":..., "payload":{...}}. The payload carries
    /// only the fields its request sets.
    /// </summary>
    public class KirosRequestObject
    {
        /// <summary>
        /// Unlike the payload fields, verb and path carry no NullValueHandling, so if either is
        /// left null it is written as null rather than dropped.
        /// </summary>
        public String verb;
        public String path;
        /// <summary>
        /// Created here so that subclass constructors can assign payload fields directly without
        /// first making a payload.
        /// </summary>
        public KirosRequestPayload payload = new KirosRequestPayload();
    }

    public class KirosRequestPayload
    {
        /// <summary>
        /// Ignoring null is what keeps each request to its own fields: an activate request sends
        /// only id and sdkType, and the other three fields stay null and are omitted.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String id;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String sdkType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String integrationGuid;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String instanceGuid;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String context;
    }

    public class KirosActivateSdkObject : KirosRequestObject
    {
        public KirosActivateSdkObject(String sdkType, String id)
        {
            verb = "SET";
            path = "/api/v1/integration/activate";
            payload.id = id;
            payload.sdkType = sdkType;
        }
    }

    public class KirosResisterActionsObject : KirosRequestObject
    {
        /// <summary>
        /// The actions and events registrations take the same two GUIDs but differ in path, so the
        /// path alone tells the two requests apart.
        /// </summary>
        public KirosResisterActionsObject(String integrationGuid, String instanceGuid)
        {
            verb = "SET";
            path = "/api/v1/integration/sdk/actions";
            payload.integrationGuid = integrationGuid;
            payload.instanceGuid = instanceGuid;
        }
    }

    public class KirosSubscribeActionObject : KirosRequestObject
    {
        public KirosSubscribeActionObject(String instanceGuid)
        {
            // The only request here whose verb is SUBSCRIBE; all the others use SET.
            verb = "SUBSCRIBE";
            path = "/api/v1/integration/sdk/action";
            payload.instanceGuid = instanceGuid;
        }
    }

    public class KirosResisterEventsObject : KirosRequestObject
    {
        public KirosResisterEventsObject(String integrationGuid, String instanceGuid)
        {
            verb = "SET";
            path = "/api/v1/events/schemes";
            payload.integrationGuid = integrationGuid;
            payload.instanceGuid = instanceGuid;
        }
    }

    public class KirosToolChangeObject : KirosRequestObject
    {
        /// <summary>
        /// The context name lands in payload.context, the one field that no other request sets.
        /// </summary>
        public KirosToolChangeObject(String contextName, String integrationGuid, String instanceGuid)
        {
            verb = "SET";
            path = "/api/v1/events/update";
            payload.integrationGuid = integrationGuid;
            payload.instanceGuid = instanceGuid;
            payload.context = contextName;
        }
    }
}
