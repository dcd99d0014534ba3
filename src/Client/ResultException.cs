/*
 * The status values mirror the gateway's Result Status attribute; ResultException carries Code and
 * Description, with source stored in Exception.Source.
 */
using System;

namespace melnoLia.Client
{
	public enum ResultStatus
	{
		Error = -1,
		Success = 0
	}

	public enum ResultExceptionAction
	{
		ReturnResultStatus,
		ThrowResultException
	}

	public class ResultException : Exception
	{
		public string Code { get; private set; }
		public string Description { get; private set; }

		public ResultException(string code, string source, string description) : base(description)
		{
			Code = code;
			Source = source;
			Description = description;
		}
	}
}
