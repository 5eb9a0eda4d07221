namespace mivovel
{
    /// <summary>
    /// Kind of a call to IController.CallHandler: results and user actions, errors, a closed window.
    /// </summary>
    public enum EventType
    {
        ON_MSG,
        ON_ERROR,
        ON_CLOSE
    }
}
