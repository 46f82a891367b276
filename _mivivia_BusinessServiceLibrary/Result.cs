/*
 * Pairs a success flag with a message, as parsed from a service reply.
 */
namespace _mivivia_BusinessServiceLibrary
{
	public class Result
	{
		public Result(bool success, string message)
		{
			Success = success;
			Message = message;
		}

		public bool Success { get; set; }
		public string Message { get; set; }
	} //Result
} //_mivivia_BusinessServiceLibrary
