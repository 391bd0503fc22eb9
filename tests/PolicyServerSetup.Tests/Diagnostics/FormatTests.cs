using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics;
using CydaNia.Diagnostics.Properties;
using Xunit;

namespace PolicyServerSetup.Tests.Diagnostics
{
	public class FormatTests
	{
		[Fact]
		public void EnumsShowTheirTextOrTheirNameWithTheValues()
		{
			var resources = DiagnosticsResources.ResourceManager;

			Assert.Equal("The database CydaNiaLog does not exist.", MaFormat.FormatEnum(resources, PSException.DatabaseDoesNotExist, "CydaNiaLog"));
			Assert.Equal("Fatal Exception", MaFormat.FormatEnum(resources, ActivityLogLevel.FatalException));
			Assert.Equal("DeviceNotFound 7 x", MaFormat.FormatEnum(resources, PSException.DeviceNotFound, 7, "x"));
			Assert.Equal("{10} {9}", MaFormat.FormatEnumAlt(resources, "Format_", TraceFormat.Simple));
			Assert.Equal("Simple", MaFormat.FormatEnumAlt(resources, "Missing_", TraceFormat.Simple));
		}

		[Fact]
		public void PolicyServerExceptionsTakeTheirMessageFromTheirText()
		{
			var inner = new InvalidOperationException("inner");

			Assert.Equal("DeviceNotFound", new PolicyServerException(PSException.DeviceNotFound).Message);
			Assert.Equal(2, new PolicyServerException(PSException.DeviceNotFound).ResponseCode);
			var withCode = new PolicyServerException(PSException.DatabaseDoesNotExist, ResponseCode.Warning, "CydaNiaDB");
			Assert.Equal("The database CydaNiaDB does not exist.", withCode.Message);
			Assert.Equal(1, withCode.ResponseCode);
			Assert.Equal(1, new PolicyServerException(PSException.DeviceNotFound, ResponseCode.Warning).ResponseCode);
			Assert.Equal("Upgrading the database from version 3.0.0.0 is not supported.",
				new PolicyServerException(PSException.DatabaseUpgradeFromVersionXIsNotSupported, new Version(3, 0, 0, 0)).Message);
			var wrapped = new PolicyServerException(PSException.DatabaseDoesNotExist, inner, "CydaNiaLog");
			Assert.Equal("The database CydaNiaLog does not exist.", wrapped.Message);
			Assert.Same(inner, wrapped.InnerException);

			var formatter = new BinaryFormatter();
			var stream = new MemoryStream();
			formatter.Serialize(stream, wrapped);
			stream.Position = 0;
			var copy = (PolicyServerException)formatter.Deserialize(stream);
			Assert.Equal(wrapped.Message, copy.Message);
			Assert.Equal(new[] { "CydaNiaLog" }, copy.SubstitutionValues);
		}
	}
}
