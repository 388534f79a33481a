/*
 * Exception type carrying only a message, which its single constructor passes to System.Exception.
 */
namespace GardeLia.Kernel;

public sealed class PostingException : System.Exception
{
	public PostingException(string message) : base(message) { }
}
