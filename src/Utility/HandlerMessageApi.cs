/*
 * Holds two preset message-id and command pairs as shared static instances; ApiCommands has public
 * setters, so changing one alters it for every reader.
 */
namespace Torritix.DordeTor.Client.Plugin.Iot.Utility
{
    public sealed class ApiCommands
    {
        public string MessageId { get; set; }
        public string Cmd { get; set; }
    }

    public static class HandlerMessageApi
    {
        public static ApiCommands CommercialDrcTimeout { get; } = new ApiCommands { MessageId = "CommercialDtc", Cmd = "Timeout" };
        public static ApiCommands CommercialDtcCancel { get; } = new ApiCommands { MessageId =  
            "CommercialDtcCancel" ,Cmd = "Cancel"};
    }
}
