/*
 * Decides whether the component may run by pairing bytes from two 32-byte tables into sixteen
 * 16-bit values. Every pair must yield the same day count, and that count added to a fixed base
 * date gives an expiry that is compared with the current local time. ValidateLicense caches the
 * outcome in _state and throws once it is known to be expired.
 */
namespace NorraTix.Licensing.Mail {
	using System;

	public static class UltimateLicenseManager {
		#region Licensing Constants
		private const int ComponentKeyId = 12;
		#endregion

		#region Licensing Variables
		/// <summary>
		/// -1 means not yet checked, 1 means valid and 0 means expired.
		/// </summary>
		private static int _state = -1;
		private static int _remainingDays = 0x7fffffff;
		// default keys
		private static readonly byte[] _keys = new byte[32]; // placeholder
		// encrypted keys
		private static readonly byte[] _encryptedKeys = new byte[32]; // placeholder
		#endregion

		#region Licensing Methods
		/// <summary>
		/// Perform licensing logic.
		/// </summary>
		private static bool CheckLicense() {
			int lByte, rByte;
			int mDays, days;
			// get the first key
			lByte = _encryptedKeys[0];
			// Each 16-bit value is read big-endian, so the first byte is the high byte.
			lByte <<= 8;
			lByte |= _encryptedKeys[1];

			rByte = _keys[0];
			rByte <<= 8;
			rByte |= _keys[1];
			// determine the expiration date
			mDays = (lByte ^ (rByte - 0x0c));
			// check the keys
			for (int i = 2; i < 0x20; i += 2) {

				lByte = _encryptedKeys[i];
				lByte <<= 8;
				lByte |= _encryptedKeys[i + 1];

				rByte = _keys[i];
				rByte <<= 8;
				rByte |= _keys[i + 1];

				days = (lByte ^ (rByte - 0x0c));
				// If any later pair gives a count different from the first pair, the keys are
				// rejected.
				if (days != mDays) {
					throw new UltimateLicenseException (UltimateLicenseExceptionStatus.InvalidKey);
				}
			}
			// get the expiration date
			DateTime expire = new DateTime(2000, 1, 1).AddDays(mDays);
			DateTime now = DateTime.Now;
			// Whole days until expiry, truncated toward zero. It stays at int.MaxValue until a
			// check runs.
			_remainingDays = (expire - now).Days;
			if (_remainingDays > 32) {
			    throw new UltimateLicenseException(UltimateLicenseExceptionStatus.InvalidDate);
			}
			return (now < expire);
		}
		#endregion

		#region Licensing Properties
		public static int RemainingDays {
			get { return _remainingDays; }
		}
        #endregion

		internal static void ValidateLicense() {
			if (_state == -1) {
				// If CheckLicense throws, _state stays at -1, so the next call checks again.
				if (CheckLicense ()) {
					_state = 1;
				} else {
					_state = 0;
				}
			}
			if (_state == 0) {
				throw new UltimateLicenseException (UltimateLicenseExceptionStatus.LicenseExpired);
			}
		}
	}
}
