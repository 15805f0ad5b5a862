/*
 * Carries the AppID that subscriber validation looks up and gives back.
 */
namespace ModelLayer_Logging
{
    public class SubscriberResponseModel
    {
        public string AppID { get; set; }
    }
}
