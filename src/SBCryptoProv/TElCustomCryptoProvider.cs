/*
 * Base class for crypto providers: the constructor creates the options object and then calls Init,
 * and disposing calls Deinit before the base cleanup. Work runs on a context: an Init call
 * (encrypt, decrypt, sign, verify or hash) returns one, Update calls feed data into it, a Final
 * call ends it, and ReleaseCryptoContext frees it. Decrypt and Sign run that whole sequence for a
 * single buffer using only abstract members, so they work with every concrete provider. The nested
 * MetaClass stands for a provider type and can install that type's shared instance as the
 * manager's default.
 */
using RDN = SBRDN.TElRelativeDistinguishedName;
using PF = SBUtils.TSBProgressFunc;

namespace SBCryptoProv
{
	/// <summary>
	/// Members that only some providers offer are virtual and refuse by default; the rest are
	/// abstract. Update and final calls take a null output buffer as a size query.
	/// </summary>
	public abstract class TElCustomCryptoProvider : SBUtils.TSBDisposableBase
	{
		protected TElCustomCryptoProviderOptions FOptions;

		protected TElCustomCryptoProvider()
		{
			// Options is created before Init runs, so an Init override can already read it.
			FOptions = new TElCustomCryptoProviderOptions();
			// Init is called from the base constructor, before the body of any derived constructor
			// runs. An override can rely on derived field initializers, but not on state that a
			// derived constructor body sets.
			Init();
		}

		protected override void Dispose(bool Disposing)
		{
			// This is skipped once IsDisposed is true, so an already disposed provider is not
			// deinitialised again. It runs for both values of Disposing.
			if (!IsDisposed)
				Deinit();
			base.Dispose(Disposing);
		}

		public TElCustomCryptoProviderOptions Options
		{
			get { return FOptions; }
		}

		/// <summary>
		/// A new exception is built on each call. The default bodies below throw it, so calling an
		/// optional member that a provider does not override fails with this message.
		/// </summary>
		private static EElCryptoProviderError Unsupported()
		{
			return new EElCryptoProviderError("Unsupported operation");
		}

		public abstract void Init();

		/// <summary>
		/// The default body is empty, so only providers that hold resources need to override it.
		/// </summary>
		public virtual void Deinit()
		{
		}

		/// <summary>
		/// Most operations come in two forms: one names the algorithm by an int id with a mode, the
		/// other by identifier bytes plus encoded parameters.
		/// </summary>
		public abstract bool IsAlgorithmSupported(int Algorithm, int Mode);

		public abstract bool IsAlgorithmSupported(byte[] AlgOID, byte[] AlgParams, int Mode);

		public abstract bool IsOperationSupported(int Operation, int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params);

		public virtual bool IsOperationSupported(int Operation, byte[] AlgOID, byte[] AlgParams, int Mode, TElCustomCryptoKey Key, RDN Params)
		{
			throw Unsupported();
		}

		public abstract byte[] GetAlgorithmProperty(int Algorithm, int Mode, byte[] PropID);

		public abstract byte[] GetAlgorithmProperty(byte[] AlgOID, byte[] AlgParams, int Mode, byte[] PropID);

		public virtual int GetAlgorithmClass(int Algorithm)
		{
			throw Unsupported();
		}

		public virtual int GetAlgorithmClass(byte[] AlgOID, byte[] AlgParams)
		{
			throw Unsupported();
		}

		/// <summary>
		/// DoSetAsDefault compares the result by reference with a freshly created provider. If the
		/// same object comes back it is kept; otherwise the fresh one is disposed.
		/// </summary>
		public abstract TElCustomCryptoProvider GetDefaultInstance();

		public abstract TElCustomCryptoKey CreateKey(int Algorithm, int Mode, RDN Params = null);

		public virtual TElCustomCryptoKey CreateKey(byte[] AlgOID, byte[] AlgParams, RDN Params = null)
		{
			throw Unsupported();
		}

		public virtual TElCustomCryptoKey CloneKey(TElCustomCryptoKey Key)
		{
			throw Unsupported();
		}

		public abstract void ReleaseKey(ref TElCustomCryptoKey Key);

		public virtual void DeleteKey(ref TElCustomCryptoKey Key)
		{
			throw Unsupported();
		}

		/// <summary>
		/// Encrypt and verify are optional here, while decrypt and sign are abstract. For that
		/// reason there is no one-shot Encrypt, only Decrypt and Sign.
		/// </summary>
		public virtual TElCustomCryptoContext EncryptInit(int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public virtual TElCustomCryptoContext EncryptInit(byte[] AlgOID, byte[] AlgParams, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public abstract TElCustomCryptoContext DecryptInit(int Algorithm, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public virtual TElCustomCryptoContext DecryptInit(byte[] AlgOID, byte[] AlgParams, int Mode, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public abstract TElCustomCryptoContext SignInit(int Algorithm, TElCustomCryptoKey Key, bool Detached, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public virtual TElCustomCryptoContext SignInit(byte[] AlgOID, byte[] AlgParams, TElCustomCryptoKey Key, bool Detached, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public virtual TElCustomCryptoContext VerifyInit(int Algorithm, TElCustomCryptoKey Key, byte[] SigBuffer, int SigStartIndex, int SigSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public virtual TElCustomCryptoContext VerifyInit(byte[] AlgOID, byte[] AlgParams, TElCustomCryptoKey Key, byte[] SigBuffer, int SigStartIndex, int SigSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public virtual void EncryptUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		/// <summary>
		/// On entry OutSize is the room available from OutStartIndex. RunOneShot relies on it
		/// coming back as the number of bytes produced, or needed when OutBuffer is null.
		/// </summary>
		public abstract void DecryptUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public abstract void SignUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public virtual void VerifyUpdate(TElCustomCryptoContext Context, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public virtual void EncryptFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		/// <summary>
		/// Size works as in the update calls. RunOneShot passes the room left after the update's
		/// output, or 0 when the buffer is null.
		/// </summary>
		public abstract void DecryptFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public abstract void SignFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public virtual int VerifyFinal(TElCustomCryptoContext Context, ref byte[] Buffer, int StartIndex, ref int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		/// <summary>
		/// Hashing has its own flow: HashUpdate only takes input, and HashFinal returns the digest
		/// as an array instead of filling a caller's buffer.
		/// </summary>
		public abstract TElCustomCryptoContext HashInit(int Algorithm, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public virtual TElCustomCryptoContext HashInit(byte[] AlgOID, byte[] AlgParams, TElCustomCryptoKey Key, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			throw Unsupported();
		}

		public abstract void HashUpdate(TElCustomCryptoContext Context, byte[] Buffer, int StartIndex, int Size, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		public abstract byte[] HashFinal(TElCustomCryptoContext Context, RDN Params = null, PF ProgressFunc = null, object ProgressData = null);

		/// <summary>
		/// Decrypt and Sign call this in a finally block, so it must also accept a context whose
		/// update or final step threw.
		/// </summary>
		public abstract void ReleaseCryptoContext(ref TElCustomCryptoContext Context);

		public virtual TElCustomCryptoKeyStorage CreateKeyStorage(bool Persistent, RDN Params = null)
		{
			throw Unsupported();
		}

		public virtual void ReleaseKeyStorage(ref TElCustomCryptoKeyStorage KeyStorage)
		{
			throw Unsupported();
		}

		public virtual void DeleteKeyStorage(ref TElCustomCryptoKeyStorage KeyStorage)
		{
			throw Unsupported();
		}

		public virtual void RandomInit(byte[] BaseData, int BaseStartIndex, int BaseDataSize, RDN Params = null)
		{
			throw Unsupported();
		}

		public virtual void RandomSeed(byte[] Data, int DataStartIndex, int DataSize)
		{
			throw Unsupported();
		}

		public virtual void RandomGenerate(ref byte[] Buffer, int StartIndex, int Size)
		{
			throw Unsupported();
		}

		public virtual int RandomGenerate(int MaxValue)
		{
			throw Unsupported();
		}

		/// <summary>
		/// Unless overridden, this returns Default for every PropID, null included.
		/// </summary>
		public virtual byte[] GetProviderProp(byte[] PropID, byte[] Default = null)
		{
			return Default;
		}

		// No property is known at this level; unknown ones are ignored.
		public virtual void SetProviderProp(byte[] PropID, byte[] Value)
		{
		}

		public virtual TElCustomCryptoProvider.MetaClass GetMetaClass()
		{
			return TElCustomCryptoProvider.MetaClass.instance;
		}

		public void Decrypt(int Algorithm, int Mode, TElCustomCryptoKey Key, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			// If DecryptInit throws there is no context yet, which is why the try starts only
			// after it.
			TElCustomCryptoContext Context = DecryptInit(Algorithm, Mode, Key, Params, ProgressFunc, ProgressData);
			try
			{
				RunOneShot(Context, false, InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref OutSize, Params, ProgressFunc, ProgressData);
			}
			finally
			{
				// This runs even when the update or final step throws, so the context is released
				// on that path too.
				ReleaseCryptoContext(ref Context);
			}
		}

		public void Sign(int Algorithm, TElCustomCryptoKey Key, bool Detached, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params = null, PF ProgressFunc = null, object ProgressData = null)
		{
			// Detached only reaches SignInit; the update and final steps see only the context.
			TElCustomCryptoContext Context = SignInit(Algorithm, Key, Detached, Params, ProgressFunc, ProgressData);
			try
			{
				RunOneShot(Context, true, InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref OutSize, Params, ProgressFunc, ProgressData);
			}
			finally
			{
				ReleaseCryptoContext(ref Context);
			}
		}

		/// <summary>
		/// The final step writes behind what the update wrote, into the room left. With a null
		/// OutBuffer both steps are size queries, so OutSize gets their sum.
		/// </summary>
		private void RunOneShot(TElCustomCryptoContext Context, bool Signing, byte[] InBuffer, int InStartIndex, int InSize, ref byte[] OutBuffer, int OutStartIndex, ref int OutSize, RDN Params, PF ProgressFunc, object ProgressData)
		{
			// Size starts as the full room and comes back from the update as the count it wrote.
			// For example, OutSize 64 with 48 bytes written gives Size 48.
			int Size = OutSize;
			if (Signing)
				SignUpdate(Context, InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref Size, Params, ProgressFunc, ProgressData);
			else
				DecryptUpdate(Context, InBuffer, InStartIndex, InSize, ref OutBuffer, OutStartIndex, ref Size, Params, ProgressFunc, ProgressData);
			// With a buffer, the final step gets the 16 bytes left in that example. With a null
			// buffer it gets 0, so it too only reports its size.
			int Rest = (OutBuffer == null) ? 0 : OutSize - Size;
			if (Signing)
				SignFinal(Context, ref OutBuffer, OutStartIndex + Size, ref Rest, Params, ProgressFunc, ProgressData);
			else
				DecryptFinal(Context, ref OutBuffer, OutStartIndex + Size, ref Rest, Params, ProgressFunc, ProgressData);
			// This is the sum of both steps: 48 + 16 = 64 bytes written, or with a null buffer the
			// total room a second call needs.
			OutSize = Size + Rest;
		}

		/// <summary>
		/// This stands in for a provider class reference: it can name the type, create an instance
		/// and install that type as the default. A derived provider can return its own subclass
		/// from GetMetaClass.
		/// </summary>
		public class MetaClass
		{
			/// <summary>
			/// The single shared instance returned by the base GetMetaClass.
			/// </summary>
			internal static readonly MetaClass instance = new MetaClass();

			protected internal MetaClass()
			{
			}

			/// <summary>
			/// Virtual, so a subclass can report its own provider type.
			/// </summary>
			public virtual System.Type ActualType
			{
				get { return typeof(TElCustomCryptoProvider); }
			}

			public virtual void SetAsDefault()
			{
				DoSetAsDefault(this);
			}

			/// <summary>
			/// The base provider class is abstract, so the base metaclass cannot build one;
			/// SetAsDefault on it fails here.
			/// </summary>
			public virtual object @new()
			{
				throw new EElCryptoProviderError("Cannot create an instance of an abstract class");
			}

			/// <summary>
			/// The manager's default becomes the class's shared instance, not a fresh one.
			/// </summary>
			protected internal static void DoSetAsDefault(MetaClass Value)
			{
				// The fresh object is used only to reach GetDefaultInstance. If that returns a
				// different object, the fresh one is disposed, which runs its Deinit, and the
				// returned one is installed.
				TElCustomCryptoProvider Provider = (TElCustomCryptoProvider)Value.@new();
				TElCustomCryptoProvider Default = Provider.GetDefaultInstance();
				if (Default != Provider)
					Provider.Dispose();
				SBCryptoProvManager.__Global.CryptoProviderManager().DefaultCryptoProvider = Default;
			}
		}
	}
}
