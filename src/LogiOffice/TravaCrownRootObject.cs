using System;

namespace LogiOffice
{
    /// <summary>
    /// One device event in the shape that MyWebSocket queues and dispatches; the field names are
    /// the JSON names.
    /// </summary>
    public class TravaCrownRootObject
    {
        public String message_type;
        public String task_id;
        public String state;
        public String session_id;
        public int delta;
        public int ratchet_delta;
        public int touch_state;
        public int device_id;
        public int unit_id;
        public int feature_id;
        public int time_stamp;
        public TaskOptions task_options;
    }

    public class TaskOptions
    {
        public String current_tool;
        public String current_tool_option;
    }
}
