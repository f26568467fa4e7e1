/// <summary>
/// Exception that carries only a message, passed to the base exception.
/// </summary>
public class StartHostingException : System.Exception
{
    public StartHostingException(string message) : base(message) { }
}
