/*
 * Defines the LoginInfo message, a protobuf-net contract for the result of a login. It carries the
 * authentication outcome, a validation message, session and nonce strings, a timeout, server and
 * PBX versions, an update flag and license details. Every property wraps a backing field under a
 * fixed tag. All of them are marked Obsolete, which only raises compiler warnings for callers and
 * does not stop protobuf-net from reading or writing them. ToString gives a one-line summary with
 * the session id masked, and unknown fields are kept in the extension object.
 */
using ProtoBuf;
using System;
using System.ComponentModel;

namespace MyPhone.Notifications {
	[ProtoContract(Name = @"LoginInfo")]
	public class LoginInfo : IExtensible {

		public override string ToString () {
			// SessionId is replaced by fixed asterisks and Nonce is left out, so neither reaches
			// logs through this text. Null members print as empty text; for example, an unset
			// IsAuthenticated gives "Auth?=" with nothing after it.
			return $"LoginInfo: SessionId=***, Auth?={IsAuthenticated}, Message={ValidationMessage}, PBX ver={PbxVersion}, ServerVersion={ServerVersion}";
		}

		private int? _ExtensionId;
		private bool? _IsAuthenticated;
		private string _ValidationMessage;
		private string _Nonce;
		private string _SessionId;
		private int? _AddpTimeout;
		private string _ServerVersion;
		private bool? _UpdateAvailable;
		private int? _LicenseType;
		private string _LicenseProduct;
		private string _PbxVersion;
		/// <summary>
		/// A non-nullable DateTime, so when the field is absent it reads as default(DateTime)
		/// rather than null.
		/// </summary>
		private DateTime _LicenseExpiredAt;
        /// <summary>
        /// Store for fields this class does not declare; it stays null until protobuf-net requests
        /// it with createIfMissing set to true.
        /// </summary>
        private IExtension extensionObject;
    
		/// <summary>
		/// Obsolete and ProtoMember act independently: the first only warns code that uses the
		/// property, and the second still puts it on the wire under tag 1.
		/// </summary>
		[Obsolete]
		[ProtoMember(1, IsRequired = false, Name = @"ExtensionId", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? ExtensionId {
			get {
				return this._ExtensionId;
			}
			set {
				this._ExtensionId = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(2, IsRequired = false, Name = @"IsAuthenticated", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public bool? IsAuthenticated {
			get {
				return this._IsAuthenticated;
			}
			set {
				this._IsAuthenticated = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(3, IsRequired = false, Name = @"ValidationMessage", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string ValidationMessage {
			get {
				return this._ValidationMessage;
			}
			set {
				this._ValidationMessage = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(4, IsRequired = false, Name = @"Nonce", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string Nonce {
			get {
				return this._Nonce;
			}
			set {
				this._Nonce = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(5, IsRequired = false, Name = @"SessionId", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string SessionId {
			get {
				return this._SessionId;
			}
			set {
				this._SessionId = value;
			}
		}
		
		/// <summary>
		/// ZigZag encoding keeps small values short on the wire; for example, a timeout of 30
		/// encodes as 60, which fits in one byte.
		/// </summary>
		[Obsolete]
		[ProtoMember(6, IsRequired = false, Name = @"AddpTimeout", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? AddpTimeout {
			get {
				return this._AddpTimeout;
			}
			set {
				this._AddpTimeout = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(7, IsRequired = false, Name = @"ServerVersion", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string ServerVersion {
			get {
				return this._ServerVersion;
			}
			set {
				this._ServerVersion = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(8, IsRequired = false, Name = @"UpdateAvailable", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public bool? UpdateAvailable {
			get {
				return this._UpdateAvailable;
			}
			set {
				this._UpdateAvailable = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(9, IsRequired = false, Name = @"LicenseType", DataFormat = DataFormat.ZigZag)]
		[DefaultValue(null)]
		public int? LicenseType {
			get {
				return this._LicenseType;
			}
			set {
				this._LicenseType = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(10, IsRequired = false, Name = @"LicenseProduct", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string LicenseProduct {
			get {
				return this._LicenseProduct;
			}
			set {
				this._LicenseProduct = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(11, IsRequired = false, Name = @"PbxVersion", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public string PbxVersion {
			get {
				return this._PbxVersion;
			}
			set {
				this._PbxVersion = value;
			}
		}
		
		[Obsolete]
		[ProtoMember(12, IsRequired = false, Name = @"LicenseExpiredAt", DataFormat = DataFormat.Default)]
		[DefaultValue(null)]
		public DateTime LicenseExpiredAt {
			get {
				return this._LicenseExpiredAt;
			}
			set {
				this._LicenseExpiredAt = value;
			}
		}
		
			#region IExtensible Members
		
		/// <summary>
		/// Lets protobuf-net keep unknown fields for this message, so they are written back out
		/// when the instance is serialized again.
		/// </summary>
		IExtension IExtensible.GetExtensionObject(bool createIfMissing) {
		    return Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
		}
		
		
		#endregion
	}
}
