using System;

namespace LogiOffice
{
    /// <summary>
    /// What the service sends: replies to the requests and the device's broadcasts. Every value
    /// is a string, as the service sends it.
    /// </summary>
    public class KirosResponseBaseObject
    {
        public String verb;
        public String path;
        public KirosResult result;
        public KirosPayload payload;
    }

    public class KirosResult
    {
        public String code;
    }

    public class KirosPayload
    {
        public String sdkType;
        public String integrationGuid;
        public String instanceGuid;
        public String actionId;
        public KirosParameters parameters;
    }

    public class KirosParameters
    {
        public String taskId;
        public String state;
        public String delta;
        public String ratchetDelta;
        public String currentTool;
        public String currentToolOption;
    }
}
