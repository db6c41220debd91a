using System;
using System.Collections.Generic;

namespace LogiOffice
{
    /// <summary>
    /// The "tool_update" report sent back to the service; the field names are the JSON names.
    /// </summary>
    public class ToolUpdateRootObject
    {
        public String tool_id;
        public String message_type;
        public String session_id;
        public String show_overlay;
        public String play_task;
        public List<ToolOption> tool_options;
    }

    public class ToolOption
    {
        public String name;
        public String value;
    }
}
