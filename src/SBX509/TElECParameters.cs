/*
 * Holds elliptic-curve domain parameters, field description, hash algorithm and point-encoding
 * flags as plain fields behind properties. The constructor sets each field to an empty buffer,
 * zero, false or a fixed default. Assign lets the base class copy its part and then copies every
 * field from another instance. CopyTo writes the same set into a TElECAlgorithmIdentifier. Only
 * the HashAlgorithm setter checks its value, and every other setter stores what it is given.
 */
using SBAlgorithmIdentifier;
using System.Runtime.InteropServices;

namespace SBX509
{
	[StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
	public class TElECParameters : TElEncryptionParameters
	{
		/// <summary>
		/// Byte-array fields start as EmptyArray, except FCurve, FFieldID and FBasis, which start
		/// as EmptyBuffer and are cloned with CloneBuffer instead of CloneArray. A new field needs
		/// matching lines in the constructor, Assign and CopyTo.
		/// </summary>
		internal byte[] FP;
		internal byte[] FN;
		internal byte[] FA;
		internal byte[] FB;
		internal byte[] FY;
		internal byte[] FX;
		internal byte[] FBase;
		internal int FVersion;
		internal int FH;
		internal byte[] FCurve;
		internal int FHashAlgorithm;
		internal byte[] FSeed;
		internal byte[] FFieldID;
		internal int FFieldType;
		internal byte[] FBasis;
		internal int FK1;
		internal int FK2;
		internal int FK3;
		internal int FM;
		internal bool FSpecifiedCurve;
		internal bool FImplicitCurve;
		internal bool FCompressPoints;
		internal bool FHybridPoints;
		protected internal override void LoadPublicKey(SBASN1Tree.TElASN1ConstrainedTag Tag)
		{
		}

		/// <summary>
		/// Accepts only five identifier values and throws for any other, leaving the previous value
		/// in place.
		/// </summary>
		protected internal void SetHashAlgorithm(int Value)
		{
			if (Value != 28929 && Value != 28935 && Value != 28932 && Value != 28933 && Value != 28934)
			{
				throw new EElX509Error("Invalid algorithm identifier");
			}
			FHashAlgorithm = Value;
		}

		public TElECParameters()
			: base()
		{
			FP = SBUtils.__Global.EmptyArray;
			FN = SBUtils.__Global.EmptyArray;
			FA = SBUtils.__Global.EmptyArray;
			FB = SBUtils.__Global.EmptyArray;
			FY = SBUtils.__Global.EmptyArray;
			FX = SBUtils.__Global.EmptyArray;
			FBase = SBUtils.__Global.EmptyArray;
			FVersion = 0;
			FH = 0;
			FCurve = SBUtils.__Global.EmptyBuffer;
			// This default is not among the values SetHashAlgorithm accepts, so only the
			// constructor or Assign can put it back.
			FHashAlgorithm = 32767;
			FSeed = SBUtils.__Global.EmptyArray;
			FFieldID = SBUtils.__Global.EmptyBuffer;
			FFieldType = 24576;
			FBasis = SBUtils.__Global.EmptyBuffer;
			FK1 = 0;
			FK2 = 0;
			FK3 = 0;
			FM = 0;
			FSpecifiedCurve = false;
			FImplicitCurve = false;
			FCompressPoints = false;
			FHybridPoints = false;
		}

		public override void Assign(TElEncryptionParameters Source)
		{
			base.Assign(Source);
			// A source of another parameter type gets only the base copy, and the EC fields keep
			// their current values.
			if (Source is TElECParameters)
			{
				FP = SBUtils.__Global.CloneArray(((TElECParameters)Source).P);
				FN = SBUtils.__Global.CloneArray(((TElECParameters)Source).N);
				FA = SBUtils.__Global.CloneArray(((TElECParameters)Source).A);
				FB = SBUtils.__Global.CloneArray(((TElECParameters)Source).B);
				FY = SBUtils.__Global.CloneArray(((TElECParameters)Source).Y);
				FX = SBUtils.__Global.CloneArray(((TElECParameters)Source).X);
				FBase = SBUtils.__Global.CloneArray(((TElECParameters)Source).Base);
				FVersion = ((TElECParameters)Source).Version;
				FH = ((TElECParameters)Source).H;
				FCurve = SBUtils.__Global.CloneBuffer(((TElECParameters)Source).Curve);
				// Written straight to the field, so a source still holding the constructor default
				// copies across without the setter's check.
				FHashAlgorithm = ((TElECParameters)Source).HashAlgorithm;
				FSeed = SBUtils.__Global.CloneArray(((TElECParameters)Source).Seed);
				FFieldID = SBUtils.__Global.CloneBuffer(((TElECParameters)Source).FieldID);
				FFieldType = ((TElECParameters)Source).FieldType;
				FBasis = SBUtils.__Global.CloneBuffer(((TElECParameters)Source).Basis);
				FK1 = ((TElECParameters)Source).K1;
				FK2 = ((TElECParameters)Source).K2;
				FK3 = ((TElECParameters)Source).K3;
				FM = ((TElECParameters)Source).M;
				FSpecifiedCurve = ((TElECParameters)Source).SpecifiedCurve;
				FCompressPoints = ((TElECParameters)Source).CompressPoints;
				FHybridPoints = ((TElECParameters)Source).HybridPoints;
				FImplicitCurve = ((TElECParameters)Source).ImplicitCurve;
			}
		}

		public bool Valid()
		{
			return true;
		}

		public override void CopyTo(TElAlgorithmIdentifier Dest)
		{
			// Only a TElECAlgorithmIdentifier destination is filled, one property at a time; any
			// other destination type throws EElX509Error.
			if (Dest is TElECAlgorithmIdentifier)
			{
				((TElECAlgorithmIdentifier)Dest).P = SBUtils.__Global.CloneArray(P);
				((TElECAlgorithmIdentifier)Dest).N = SBUtils.__Global.CloneArray(N);
				((TElECAlgorithmIdentifier)Dest).A = SBUtils.__Global.CloneArray(A);
				((TElECAlgorithmIdentifier)Dest).B = SBUtils.__Global.CloneArray(B);
				((TElECAlgorithmIdentifier)Dest).Y = SBUtils.__Global.CloneArray(Y);
				((TElECAlgorithmIdentifier)Dest).X = SBUtils.__Global.CloneArray(X);
				((TElECAlgorithmIdentifier)Dest).Base = SBUtils.__Global.CloneArray(Base);
				((TElECAlgorithmIdentifier)Dest).Version = Version;
				((TElECAlgorithmIdentifier)Dest).H = H;
				((TElECAlgorithmIdentifier)Dest).Curve = SBUtils.__Global.CloneBuffer(Curve);
				((TElECAlgorithmIdentifier)Dest).HashAlgorithm = HashAlgorithm;
				((TElECAlgorithmIdentifier)Dest).Seed = SBUtils.__Global.CloneArray(Seed);
				((TElECAlgorithmIdentifier)Dest).FieldID = SBUtils.__Global.CloneBuffer(FieldID);
				((TElECAlgorithmIdentifier)Dest).FieldType = FieldType;
				((TElECAlgorithmIdentifier)Dest).Basis = SBUtils.__Global.CloneBuffer(Basis);
				((TElECAlgorithmIdentifier)Dest).K1 = K1;
				((TElECAlgorithmIdentifier)Dest).K2 = K2;
				((TElECAlgorithmIdentifier)Dest).K3 = K3;
				((TElECAlgorithmIdentifier)Dest).M = M;
				((TElECAlgorithmIdentifier)Dest).SpecifiedCurve = SpecifiedCurve;
				((TElECAlgorithmIdentifier)Dest).CompressPoints = CompressPoints;
				((TElECAlgorithmIdentifier)Dest).HybridPoints = HybridPoints;
				((TElECAlgorithmIdentifier)Dest).ImplicitCurve = ImplicitCurve;
				return;
			}
			throw new EElX509Error("Invalid parameter");
		}

		public int Version
		{
			get
			{
				return FVersion;
			}
			set
			{
				FVersion = value;
			}
		}

		/// <summary>
		/// Like the other array properties, the setter keeps the caller's array itself and does not
		/// clone it; cloning happens only in Assign and CopyTo.
		/// </summary>
		public byte[] Curve
		{
			get
			{
				return FCurve;
			}
			set
			{
				FCurve = value;
			}
		}

		public byte[] FieldID
		{
			get
			{
				return FFieldID;
			}
			set
			{
				FFieldID = value;
			}
		}

		/// <summary>
		/// FieldType accepts any int, and Basis, M, K1, K2 and K3 are likewise stored without
		/// checks.
		/// </summary>
		public int FieldType
		{
			get
			{
				return FFieldType;
			}
			set
			{
				FFieldType = value;
			}
		}

		public byte[] Basis
		{
			get
			{
				return FBasis;
			}
			set
			{
				FBasis = value;
			}
		}

		public int M
		{
			get
			{
				return FM;
			}
			set
			{
				FM = value;
			}
		}

		public int K1
		{
			get
			{
				return FK1;
			}
			set
			{
				FK1 = value;
			}
		}

		public int K2
		{
			get
			{
				return FK2;
			}
			set
			{
				FK2 = value;
			}
		}

		public int K3
		{
			get
			{
				return FK3;
			}
			set
			{
				FK3 = value;
			}
		}

		public int HashAlgorithm
		{
			get
			{
				return FHashAlgorithm;
			}
			set
			{
				// An invalid value throws here instead of being stored.
				SetHashAlgorithm(value);
			}
		}

		public bool SpecifiedCurve
		{
			get
			{
				return FSpecifiedCurve;
			}
			set
			{
				FSpecifiedCurve = value;
			}
		}

		public bool ImplicitCurve
		{
			get
			{
				return FImplicitCurve;
			}
			set
			{
				FImplicitCurve = value;
			}
		}

		public bool CompressPoints
		{
			get
			{
				return FCompressPoints;
			}
			set
			{
				FCompressPoints = value;
			}
		}

		public bool HybridPoints
		{
			get
			{
				return FHybridPoints;
			}
			set
			{
				FHybridPoints = value;
			}
		}

		public byte[] Seed
		{
			get
			{
				return FSeed;
			}
			set
			{
				FSeed = value;
			}
		}

		/// <summary>
		/// P, N, A, B, X, Y and Base hold raw byte arrays whose lengths and contents this class
		/// never checks.
		/// </summary>
		public byte[] P
		{
			get
			{
				return FP;
			}
			set
			{
				FP = value;
			}
		}

		public byte[] N
		{
			get
			{
				return FN;
			}
			set
			{
				FN = value;
			}
		}

		public int H
		{
			get
			{
				return FH;
			}
			set
			{
				FH = value;
			}
		}

		public byte[] A
		{
			get
			{
				return FA;
			}
			set
			{
				FA = value;
			}
		}

		public byte[] B
		{
			get
			{
				return FB;
			}
			set
			{
				FB = value;
			}
		}

		public byte[] Y
		{
			get
			{
				return FY;
			}
			set
			{
				FY = value;
			}
		}

		public byte[] X
		{
			get
			{
				return FX;
			}
			set
			{
				FX = value;
			}
		}

		public byte[] Base
		{
			get
			{
				return FBase;
			}
			set
			{
				FBase = value;
			}
		}
	}
}
