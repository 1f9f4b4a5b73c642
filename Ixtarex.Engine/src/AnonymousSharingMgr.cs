/*
 * Runs the three-step anonymous sharing flow against the social component and caches each step's
 * result: fetch a transfer code, exchange a user-entered code for an access token, then activate
 * sharing with that token. Each Request method either answers at once from a matching cached
 * result, or subscribes a handler to the matching SocialComponent event and sends the request.
 * That handler unsubscribes itself, builds the result object and raises this manager's public
 * event. The transfer code and its expiry are kept in local storage through BITrackingManager and
 * restored by the constructor. Activation requires a successful access token result.
 */
using System;

namespace Ixtarex.Engine
{
	public class AnonymousSharingMgr
	{
		public delegate void OnAnonymousTransferCodeResultFunction( AnonymousSharing.TransferCodeResult 	transferCodeResult );

		public event OnAnonymousTransferCodeResultFunction OnAnonymousTransferCodeResult;

		public delegate void OnAccessTokenFromTransferCodeResultFunction( AnonymousSharing.AccessTokenResult accessTokenResult );

		public event OnAccessTokenFromTransferCodeResultFunction OnAccessTokenFromTransferCodeResult;

		public delegate void OnAnonymousSharingEndResultFunction( AnonymousSharing.EndResult endResult );

		public event OnAnonymousSharingEndResultFunction OnAnonymousSharingEndResult;

		public AnonymousSharing.TransferCodeResult 	AnonymousTransferCodeResult 			{ get; private set; }
		string 									CurrentUserSpecifiedAnonymousTransferCode { get; set; }
		AnonymousSharing.AccessTokenResult 		AccessTokenFromTransferCodeResult 		{ get; set; }
		AnonymousSharing.EndResult				AnonymousSharingWithTokenResult			{ get; set; }

		public AnonymousSharingMgr()
		{
			CurrentUserSpecifiedAnonymousTransferCode = null;

			AnonymousTransferCodeResult = null;
			AccessTokenFromTransferCodeResult = null;
			AnonymousSharingWithTokenResult = null;

			// Restores a saved transfer code so it can be reused until it expires. If the saved
			// expiry string does not parse, nothing is restored and the first request goes to the
			// server.
			string expirationTimeStamp = BITrackingManager.GetLocalStorageSavedString( "anon_expiry_date" );
			DateTime expirationDate;
			if ( DateTime.TryParse( expirationTimeStamp, out expirationDate ) )
			{
				string anonymousTransferCode = BITrackingManager.GetLocalStorageSavedString( "anon_transfer_code" );
				// Passes HTTP status 200 with an OK response code, so the restored result keeps
				// the saved code as its Value.
				AnonymousTransferCodeResult = new AnonymousSharing.TransferCodeResult(	anonymousTransferCode,
																						expirationTimeStamp,
																						200,
																						ResponseCode.RESPONSE_OK.ToInt() );	
			}
		}

		/// <summary>
		/// Builds a fresh result on every call, so it reflects the social component's state at that
		/// moment.
		/// </summary>
		public static AnonymousSharing.AvailabilityResult GetAvailability()
		{
			AnonymousSharing.AvailabilityResult availabilityResult = new AnonymousSharing.AvailabilityResult( GameApplication.Instance.Scene.Social );
			return availabilityResult;
		}

		void OnAnonymousTransferCodeReady( string obtainedAnonymousTransferCode, string expirationTimeStamp, int httpStatusCode, int responseCode )
		{
			// Unsubscribing first means the handler runs once per request, and a later event
			// reaches it only after RequestAnonymousTransferCode subscribes again.
			GameApplication.Instance.Scene.Social.OnAnonymousTransferCodeReadyEvent -= OnAnonymousTransferCodeReady;

			string copyOfObtainedAnonymousTransferCode = string.Copy( obtainedAnonymousTransferCode );
			string copyOfExpirationTimeStamp = string.Copy( expirationTimeStamp );

			AnonymousTransferCodeResult = new AnonymousSharing.TransferCodeResult(copyOfObtainedAnonymousTransferCode,
																				  copyOfExpirationTimeStamp,
																				  httpStatusCode,
																				  responseCode);

			// Saving the expiry with the code lets the constructor rebuild the result on the next
			// start.
			BITrackingManager.SetLocalStorageSavedString( "anon_expiry_date", copyOfExpirationTimeStamp );
			BITrackingManager.SetLocalStorageSavedString( "anon_transfer_code", copyOfObtainedAnonymousTransferCode );
			BITrackingManager.SaveLocalStorage();

			if ( OnAnonymousTransferCodeResult != null )
			{
				OnAnonymousTransferCodeResult( AnonymousTransferCodeResult );
			}
		}

		public void RequestAnonymousTransferCode()
		{
			// Example: a code expiring in an hour is handed back from cache with no network call.
			// Once IsExpired is true, or when no result exists yet, a new request is sent and the
			// reply arrives through OnAnonymousTransferCodeReady.
			if ( AnonymousTransferCodeResult == null ||
				 AnonymousTransferCodeResult.IsExpired )	// arbitrarily reusing the anonymous transfer code until it expires...
			{
				SocialComponent theSocialComponent = GameApplication.Instance.Scene.Social;
				theSocialComponent.OnAnonymousTransferCodeReadyEvent += OnAnonymousTransferCodeReady;
				theSocialComponent.SendAnonymousTranferCodeRequest();
			}
			else
			{
				// Reusing the cached value
				if ( OnAnonymousTransferCodeResult != null )
				{
					OnAnonymousTransferCodeResult( AnonymousTransferCodeResult );
				}
			}
		}

		void OnAccessTokenFromTransferCodeReady( string obtainedAccessTokenFromTransferCode, int httpStatusCode, int responseCode )
		{
			GameApplication.Instance.Scene.Social.OnAccessTokenFromTransferCodeReadyEvent -= OnAccessTokenFromTransferCodeReady;

			string copyOfobtainedAccessTokenFromTransferCode = string.Copy( obtainedAccessTokenFromTransferCode );
			// The token is bound to CurrentUserSpecifiedAnonymousTransferCode, the code recorded
			// when the request was sent, because the event carries only the token.
			AccessTokenFromTransferCodeResult = new AnonymousSharing.AccessTokenResult(copyOfobtainedAccessTokenFromTransferCode,
																					   CurrentUserSpecifiedAnonymousTransferCode,
																					   httpStatusCode,
																					   responseCode );

			if ( OnAccessTokenFromTransferCodeResult != null )
			{
				OnAccessTokenFromTransferCodeResult( AccessTokenFromTransferCodeResult );
			}
		}

		public void RequestAccessTokenFromTransferCode( string userSpecifiedTransferCode )
		{
			// A cache hit needs a successful result for this exact code. A failed lookup or a
			// different code goes to the server again.
			bool hasCachedAccessToken = ( AccessTokenFromTransferCodeResult != null	&&
										  AccessTokenFromTransferCodeResult.IsValidFor(userSpecifiedTransferCode) );
			if ( !hasCachedAccessToken )
			{
				// Recorded before sending so the reply handler can bind the returned token to this
				// code.
				CurrentUserSpecifiedAnonymousTransferCode = string.Copy( userSpecifiedTransferCode );

				SocialComponent theSocialComponent = GameApplication.Instance.Scene.Social;
				theSocialComponent.OnAccessTokenFromTransferCodeReadyEvent += OnAccessTokenFromTransferCodeReady;
				theSocialComponent.SendAccessTokenFromTransferCodeRequest(userSpecifiedTransferCode);
			}
			else
			{
				// Reusing the cached value
				if ( OnAccessTokenFromTransferCodeResult != null )
				{
					OnAccessTokenFromTransferCodeResult( AccessTokenFromTransferCodeResult );
				}
			}
		}

		void OnAnonymousSharingActivationReady( int httpStatusCode, int responseCode )
		{
			GameApplication.Instance.Scene.Social.OnAnonymousSharingActivationReadyEvent -= OnAnonymousSharingActivationReady;

			// Without an access token result the reply is dropped and no event is raised.
			if ( AccessTokenFromTransferCodeResult != null )
			{
				// The end result records the token and code that produced it, so a later
				// activation request can check whether the cached reply matches the current token.
				AnonymousSharingWithTokenResult = new AnonymousSharing.EndResult(AccessTokenFromTransferCodeResult.Value,
																				 AccessTokenFromTransferCodeResult.UserSpecifiedAnonymousTransferCode,
																				 httpStatusCode,
																				 responseCode);

				if ( OnAnonymousSharingEndResult != null )
				{
					OnAnonymousSharingEndResult( AnonymousSharingWithTokenResult );
				}
			}
		}

		public void RequestAnonymousSharingWithCurrentAccessToken()
		{
			// Without a successful access token result this method does nothing and raises no
			// event.
			bool isCachedAccessTokenValid = ( AccessTokenFromTransferCodeResult != null &&
											  AccessTokenFromTransferCodeResult.Outcome == AnonymousSharing.AccessTokenResult.Status.Success );

			if ( isCachedAccessTokenValid )
			{
				string	accessToken = AccessTokenFromTransferCodeResult.Value;
				string 	transferCodeUsedToGetCachedAccessToken = AccessTokenFromTransferCodeResult.UserSpecifiedAnonymousTransferCode;

				// A cached activation is reused only if it succeeded for this exact token and
				// code. Any other case sends a fresh activation request.
				bool	hasSharingActivationReply = ( AnonymousSharingWithTokenResult != null	&&
													  AnonymousSharingWithTokenResult.IsValidFor(accessToken, transferCodeUsedToGetCachedAccessToken) );

				if ( !hasSharingActivationReply )
				{
					SocialComponent theSocialComponent = GameApplication.Instance.Scene.Social;
					theSocialComponent.OnAnonymousSharingActivationReadyEvent += OnAnonymousSharingActivationReady;
					theSocialComponent.SendAnonymousSharingActivationRequest(accessToken);
				}
				else
				{	
					// Reusing cached value...
					if ( OnAnonymousSharingEndResult != null )
					{
						OnAnonymousSharingEndResult( AnonymousSharingWithTokenResult );
					}
				}
			}
		}
	}
}
