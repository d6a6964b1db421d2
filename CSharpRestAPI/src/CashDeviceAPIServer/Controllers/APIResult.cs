namespace CashDeviceAPIServer.Controllers
{
    /// <summary>
    /// Body of a successful answer: {"success": true, "data": ...}
    /// </summary>
    public class SuccessAPIResult<T>
    {
        public bool Success { get; } = true;
        public T Data { get; }

        public SuccessAPIResult(T data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// Body of a failed answer: {"success": false, "errorMessage": ...}
    /// </summary>
    public class FailAPIResult<T>
    {
        public bool Success { get; } = false;
        public string ErrorMessage { get; }

        public FailAPIResult(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }
}
