using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

#pragma warning disable 1591

namespace Torvarix.Crm.TapiInterface.Configurator
{
    [DataContract(Name = "InterfaceVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DebuggerStepThrough]
	public class InterfaceVersion : IExtensibleDataObject, IComparable, IEquatable<InterfaceVersion>
	{
		public InterfaceVersion()
		{
		}

		public InterfaceVersion(Version version)
		{
			Major = version.Major;
			Minor = version.Minor;
			Build = version.Build < 0 ? 0 : version.Build;
		}

		public InterfaceVersion(string version)
			: this(new Version(version))
		{
		}

        [DataMember]
        public int Build { get; set; }

        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

	    public ExtensionDataObject ExtensionData { get; set; }

		public static bool operator >(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) > 0;
		}

		public static bool operator >=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) >= 0;
		}

		public static bool operator <=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) <= 0;
		}

		public static bool operator <(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) < 0;
		}

		public static bool operator ==(InterfaceVersion v1, InterfaceVersion v2)
		{
			if (ReferenceEquals(v1, null))
				return ReferenceEquals(v2, null);
			return v1.Equals(v2);
		}

		public static bool operator !=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return !(v1 == v2);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			if (obj.GetType() != GetType())
				return false;
			return Equals((InterfaceVersion)obj);
		}

		public override int GetHashCode()
		{
			return ((Major * 397) ^ Minor) * 397 ^ Build;
		}

		public int CompareTo(object obj)
		{
			var version = ToVersion();

			if (obj is Version)
				return version.CompareTo(obj);

			var myVersion = obj as InterfaceVersion;
			if (myVersion != null)
				return version.CompareTo(myVersion.ToVersion());
			
			throw new ArgumentException();
		}

		public bool Equals(InterfaceVersion other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return Major == other.Major && Minor == other.Minor && Build == other.Build;
		}

		public Version ToVersion()
		{
			return new Version(Major, Minor, Build);
		}

		public string ToString(bool sortable)
		{
			if (sortable)
				return Major + "." + Minor.ToString("00") + "." + Build.ToString("00");
			return Major + "." + Minor + "." + Build;
		}

		public override string ToString()
		{
			return ToString(false);
		}

		public static bool TryParse(string input, out InterfaceVersion result)
		{
			result = new InterfaceVersion();
			Version result1;
			if (!Version.TryParse(input, out result1))
				return false;

			result = new InterfaceVersion(result1);
			return true;
		}
	}
}
