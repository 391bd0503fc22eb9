/*
 * Exception carrying a policy server error code, optional substitution values and a numeric
 * response code; its Message is built from the resource text for that code. Constructors without a
 * response code default it to ResponseCode.Error. GetObjectData and the serialization constructor
 * move the same three fields under matching key names, so renaming a key on one side needs the
 * same change on the other.
 */
using CydaNia.Data.ClientTypes;
using CydaNia.Data.ClientTypes.Communications;
using CydaNia.Diagnostics.Properties;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace CydaNia.Diagnostics
{
	[System.Serializable]
	public class PolicyServerException : System.ApplicationException
	{
		#region Private Class Members

		private readonly PSException _psException;
		private readonly object[] _substitutionValues;
		private readonly int _responseCode;

		#endregion

		#region Class Initialization

		public PolicyServerException(PSException psException)
		{
			_psException = psException;
			_responseCode = (int)CydaNia.Data.ClientTypes.Communications.ResponseCode.Error;
		}

		public PolicyServerException(PSException psException, ResponseCode responseCode)
		{
			_psException = psException;
			_responseCode = (int)responseCode;
		}

		/// <summary>
		/// A lone ResponseCode argument binds to the two-argument overload rather than to this
		/// params list, by C# overload resolution.
		/// </summary>
		public PolicyServerException(PSException psException, params object[] substitutionValues)
		{
			_psException = psException;
			_substitutionValues = substitutionValues;
			_responseCode = (int)CydaNia.Data.ClientTypes.Communications.ResponseCode.Error;
		}

		public PolicyServerException(PSException psException, ResponseCode responseCode, params object[] substitutionValues)
		{
			_psException = psException;
			_substitutionValues = substitutionValues;
			_responseCode = (int)responseCode;
		}

		/// <summary>
		/// The base message is empty; the Message override never reads it.
		/// </summary>
		public PolicyServerException(PSException psException, System.Exception innerException, params object[] substitutionValues) : base("", innerException)
		{
			_psException = psException;
			_substitutionValues = substitutionValues;
			_responseCode = (int)CydaNia.Data.ClientTypes.Communications.ResponseCode.Error;
		}

		public PolicyServerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_psException = (PSException)info.GetValue("_psException", typeof(PSException));
			_substitutionValues = (object[])info.GetValue("_substitutionValues", typeof(object[]));
			_responseCode = info.GetInt32("_responseCode");
		}
		#endregion

		#region Exception Base Class

		public override string Message
		{
			get
			{
				// Rebuilt on every read from the code and the substitution values.
				return MaFormat.FormatEnum<PSException>(DiagnosticsResources.ResourceManager, _psException, _substitutionValues);
			}
		}

		#endregion

		#region Accessors

		public PSException PsException
		{
			get { return _psException; }
		}

		public int ResponseCode
		{
			get { return _responseCode; }
		}

		/// <summary>
		/// Returns null when no substitution values were given; otherwise returns each value's
		/// ToString, so 5 and "x" come back as "5" and "x".
		/// </summary>
		public string[] SubstitutionValues
		{
			get
			{
				if (_substitutionValues == null)
				{
					return null;
				}

				int index = 0;

				string[] result = new string[_substitutionValues.Length];
				foreach (object s in _substitutionValues)
				{
					result[index] = s.ToString();
					index++;
				}

				return result;
			}
		}

		#endregion

		/// <summary>
		/// The link demand requires the immediate caller to hold serialization formatter
		/// permission.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("_psException", _psException);
			info.AddValue("_substitutionValues", _substitutionValues);
			info.AddValue("_responseCode", _responseCode);
		}
	}
}
