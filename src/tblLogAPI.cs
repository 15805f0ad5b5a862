/*
 * One API log entry: a method name with its request and response text.
 */
namespace ModelLayer_Logging
{
    public class tblLogAPI
    {
        public string MethodName { get; set; }
        public string Request { get; set; }
        public string Response { get; set; }
    }
}
