/*
 * Exception types for response building: the build exception derives from the response exception,
 * which derives from PwbException.
 */
using System;
using PwbArasCommon;

namespace Mappings
{
	internal class PwbResponseException : PwbException
	{
		public PwbResponseException(string Message) : base(Message, "")
		{
		}

		public PwbResponseException(string Message, Exception Inner) : base(Message, Inner)
		{
		}
	}

	internal class PwbResponseBuildException : PwbResponseException
	{
		public PwbResponseBuildException(string Message) : base(Message)
		{
		}

		public PwbResponseBuildException(string Message, Exception Inner) : base(Message, Inner)
		{
		}
	}
}
