/*
 * Checks what Logging.Post and Logging.PostFatal put into a TraceRecord: category, level, calling
 * class and method, and message text. It also checks how the record renders through the
 * parameterless ToString and the Simple and Extended formats.
 */
using System;
using System.Linq;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics;
using Xunit;

namespace PolicyServerSetup.Tests.Diagnostics
{
	public class LoggingTests
	{
		[Fact]
		public void PostBuildsTheRecordAndFormatsItFromTheResources()
		{
			TraceRecord record = Logging.Post(TraceCategory.Database, ActivityLogLevel.Information, TraceMessage.CheckingServerVersion);

			Assert.Equal(TraceCategory.Database, record.Category);
			Assert.Equal(ActivityLogLevel.Information, record.Level);
			Assert.Equal(nameof(LoggingTests), record.CallSite.Class);
			Assert.Equal(nameof(PostBuildsTheRecordAndFormatsItFromTheResources), record.CallSite.Method);
			Assert.Equal("Checking the SQL Server version.", record.Message.ToString());
			// Simple output ends with a space after the message; when an exception is attached,
			// its message fills that place.
			Assert.Equal("Checking the SQL Server version. ", record.ToString(TraceFormat.Simple));
			// The message is followed by two spaces, then category and level in brackets, then a
			// two-digit date and a time with four fractional-second digits; the pattern does not
			// fix the order of the date's fields.
			Assert.Matches(@"^Checking the SQL Server version\.  \[ Database Information \] - \d\d/\d\d/\d\d - \d\d:\d\d:\d\d\.\d{4}$", record.ToString());
			Assert.Matches(@"^Database Information : Checking the SQL Server version\.  - .* \(\d+\) .* LoggingTests\.PostBuildsTheRecordAndFormatsItFromTheResources$", record.ToString(TraceFormat.Extended));
		}

		[Fact]
		public void MessagesWithoutTextShowTheMemberAndItsValues()
		{
			TraceRecord posted = Logging.Post(TraceCategory.Installer, ActivityLogLevel.Warning, TraceMessage.AddingLoginToDatabase, "app", "CydaNiaDB");
			var response = new PolicyServerResponseCodeValue { ResponseCode = (int)ResponseCode.Error, ResponseCodeSubstitutionValues = new[] { "first" } };
			TraceRecord answered = Logging.Post(TraceCategory.Communications, ActivityLogLevel.Exception, response, "second");

			// A message with no resource text is shown as the member name followed by its values,
			// separated by spaces. For the response, its substitution value "first" comes before
			// the extra argument "second".
			Assert.Equal("AddingLoginToDatabase app CydaNiaDB", posted.Message.ToString());
			Assert.Equal("Error first second", answered.Message.ToString());
		}

		[Fact]
		public void ExceptionsAndDebugTextReachTheRecord()
		{
			var failure = new InvalidOperationException("disk full");

			TraceRecord fatal = Logging.PostFatal(TraceCategory.Installer, failure);
			TraceRecord withMessage = Logging.Post(TraceCategory.Installer, failure, TraceMessage.CheckingServerVersion);

			Assert.Equal(ActivityLogLevel.FatalException, fatal.Level);
			Assert.Equal("disk full", fatal.CallSite.ExceptionStr(TraceFormat.Standard));
			Assert.Equal("Checking the SQL Server version. disk full", withMessage.ToString(TraceFormat.Simple));
			Assert.Contains("System.InvalidOperationException: disk full", withMessage.ToString(TraceFormat.Extended));
		}
	}
}
