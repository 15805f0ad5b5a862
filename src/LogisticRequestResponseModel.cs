/*
 * Carries one logistic request or response body, its header text and method name, tied to an order
 * detail id.
 */
namespace ModelLayer_Logging
{
    public class LogisticRequestResponseModel
    {
        public int OrderDetailId { get; set; }
        public string BodyType { get; set; }
        public string Body { get; set; }
        public string MethodName { get; set; }
        public string Header { get; set; }
    }
}
