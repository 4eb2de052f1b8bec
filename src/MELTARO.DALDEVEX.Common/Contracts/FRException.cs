/*
 * An exception that carries an FRError code plus four message slots: the error's verbose text, the
 * base exception message and two caller-supplied parameters. The constructors chain, so each extra
 * argument fills the next slot. The serialization constructor and GetObjectData save and restore
 * the code and slots under matching keys. ToString adds each non-empty slot on its own labelled
 * line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace MELTARO.DALDEVEX.Common.Contracts
{
	[Serializable]
	public class FRException : System.Exception
	{
		private readonly FRError _errorVal;

		/// <summary>
		/// Fixed length of four, indexed by the constants below; any slot not set stays null.
		/// </summary>
		private readonly string[] _errorMsg = new string[4];

		private const int ErrorIndexVerbose = 0;

		private const int ErrorIndexBase = 1;

		private const int ErrorIndexUser1 = 2;

		private const int ErrorIndexUser2 = 3;

		public FRError ErrorValue
		{
			get { return _errorVal; }
		}

		public string[] MessageArray
		{
			get { return _errorMsg; }
		}

		public FRException()
		{
			_errorVal = FRError.None;
		}

		public FRException(FRError errorVal)
		{
			_errorVal = errorVal;
			_errorMsg[ErrorIndexVerbose] = errorVal.ToFRErrorString();
			// No text reaches the base constructor here, so this stores the framework's default
			// message.
			_errorMsg[ErrorIndexBase] = base.Message;
		}

		public FRException(FRError errorVal, string param1) : this(errorVal)
		{
			_errorMsg[ErrorIndexUser1] = param1;
		}
		
		public FRException(FRError errorVal, string param1, string param2) : 
			this(errorVal, param1)
		{
			_errorMsg[ErrorIndexUser2] = param2;
		}

		public FRException(string errorMessage) : base(errorMessage)
		{
		}

		public FRException(string errorMessage, Exception innerException) : base(errorMessage, innerException)
		{
		}

		protected FRException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			_errorVal = (FRError)info.GetValue("ErrorValue", typeof(FRError));
			// Replaces the initializer array; keys must match those written in GetObjectData.
			_errorMsg = (string[])info.GetValue("MessageArray", typeof(string[]));
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ErrorValue", _errorVal);
			info.AddValue("MessageArray", _errorMsg);
		}

		public override string ToString()
		{
			StringBuilder msg = new StringBuilder(base.ToString());

			for (int i = 0; i < MessageArray.Length; i++)
			{
				// Null or empty slots are skipped, so unset parameters add no lines.
				if (!String.IsNullOrEmpty(MessageArray[i]))
				{
					msg.Append(Environment.NewLine);
					switch (i)
					{
						case ErrorIndexVerbose:
							msg.Append("Error: ");
							break;
						case ErrorIndexBase:
							msg.Append("Exception: ");
							break;
						case ErrorIndexUser1:
							msg.Append("Parameter 1: ");
							break;
						case ErrorIndexUser2:
							msg.Append("Parameter 2: ");
							break;
					}

					msg.Append(MessageArray[i]);
				}
			}

			return msg.ToString();
		}
	}
}//namespace
