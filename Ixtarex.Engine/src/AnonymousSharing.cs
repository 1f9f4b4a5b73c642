/*
 * Wraps the social backend's replies for anonymous profile sharing in small result objects whose
 * properties can only be set inside them. AvailabilityResult reads the social component to decide
 * whether sharing may start. TransferCodeResult, AccessTokenResult and EndResult each turn an HTTP
 * status and a response code into an Outcome, and success needs both a zero response code and
 * HTTP_SUCCESSFUL_RESULT. The last two keep the arguments they were built from, so IsValidFor can
 * tell whether a stored result answers the same input. Their constructors also report outcomes to
 * BITrackingManager.
 */
using System;

namespace Ixtarex.Engine
{
	public class AnonymousSharing
	{
		public AnonymousSharing()
		{}

		public class AvailabilityResult
		{
			public enum Status
			{
				Allowed,
				DisallowedAlreadyConnectedToSns,
				DisallowedAnonymousSharingAlreadyActivated,
				DisallowedBannedUser,
				Count
			}

			public Status Outcome { get; private set; }
			public SocialComponent.ConnectedSnsIds MainConnectedSnsId { get; private set; }

			public AvailabilityResult( SocialComponent theSocialComponent )
			{
				MainConnectedSnsId = theSocialComponent.GetMainConnectedSnsId();

				// The checks run in order and the first match wins, so a user who is both
				// connected to an SNS and banned gets DisallowedAlreadyConnectedToSns. Later
				// checks are not called once an earlier one matches, and only when none match is
				// the result Allowed.
				Outcome 	= ( MainConnectedSnsId != SocialComponent.ConnectedSnsIds.NOT_CONNECTED				) ? Status.DisallowedAlreadyConnectedToSns			:
							  ( theSocialComponent.IsAnonymousSharingAlreadyActivated()						) ? Status.DisallowedAnonymousSharingAlreadyActivated	:
							  ( theSocialComponent.IsUserBanned()											) ? Status.DisallowedBannedUser							:
								Status.Allowed;
			}
		}

		public class TransferCodeResult
		{
			public enum Status
			{
				Success,
				CodeGenerationProblem,
				Count
			}

			public Status 		Outcome { get; private set; }
			public string 		Value { get; private set; }				// Called "Transfer Code" or "Anonymous Transfer code" when referring to sharing profiles...
			public DateTime 	ExpirationDate { get; private set; }	// (in UTC)

			const string EMPTY_ANONYMOUS_TRANSFER_CODE_VALUE = "";


			/// <summary>
			/// If the timestamp fails to parse, ExpirationDate becomes DateTime.MinValue, so
			/// IsExpired is true for any later clock value and the result acts as an already
			/// expired code.
			/// </summary>
			public TransferCodeResult( string obtainedTransferCode, string expirationTimeStamp, int httpStatusCode, int responseCode )
			{
				try
				{
					// Attempt to parse as local time as a way to check the syntax
					DateTime timestamp = DateTime.Parse( expirationTimeStamp );
					
					// Convert local time to UTC
					ExpirationDate = timestamp.ToUniversalTime();
				}
				catch( Exception /*exc*/ )
				{
					// All kinds of exceptions can happen in case of invalid parameters.
					// Reset the timestamp.
					ExpirationDate = default( DateTime );
				}

				// On failure Value is the empty string, so a failed result never hands out a
				// usable code, while ExpirationDate is set from the timestamp in both cases.
				if ( responseCode == 0	&&
				 	 httpStatusCode == HTTP_SUCCESSFUL_RESULT )
				{
					Outcome = Status.Success;
					Value = obtainedTransferCode;
				}
				else
				{
					Outcome = Status.CodeGenerationProblem;
					Value = EMPTY_ANONYMOUS_TRANSFER_CODE_VALUE;
				}
				
				// Track meaningful outcomes of this result
				if ( httpStatusCode != 0 )
				{
					// A zero HTTP status skips tracking. Any other status is tracked whether the
					// request succeeded or not, and on failure the tracked Value is the empty
					// string.
					BITrackingManager.TrackAnonymousTransferCodeGeneration( Value, httpStatusCode );
				}
			}

			public bool IsExpired
			{
				get
				{
					return ExpirationDate < UtcNow;
				}
			}

			/// <summary>
			/// Example: expiry at 12:30 UTC with the clock at 12:00 gives 30 minutes. Once the
			/// clock passes 12:30 the result is a zero span instead of a negative one.
			/// </summary>
			public TimeSpan RemainingTime
			{
				get
				{
					TimeSpan 	remainingTime;
					bool 	 	hasExpired = IsExpired;

					if ( !hasExpired )
					{
						remainingTime = ExpirationDate - UtcNow;
					}
					else
					{
						remainingTime = default(TimeSpan);
					}

					return remainingTime;
				}
			}

			/// <summary>
			/// Expiry is judged against the CRM clock rather than the machine's own UTC clock, and
			/// IsExpired and RemainingTime each read it separately.
			/// </summary>
			DateTime UtcNow
			{
				get
				{
					// After checking implementation details, this method
					// seems to return an UTC timestamp.
					return GameApplication.Instance.Scene.CRM.UnsynchronizedTimesamp; 
				}
			}
		}

		public static void		ToggleTransferCodeRequestFailureCheat()
		{
		}

		public static void		ToggleTransferCodeExpiryCheat()
		{
		}

		public static void		ToggleAnonymousSharingFailureCheat()
		{
		}

		public class AccessTokenResult
		{
			public enum Status
			{
				Success,
				CodeNotFound,
				Count
			}

			public Status 	Outcome 							{ get; private set; }
			public string 	Value 								{ get; private set; }
			public string	UserSpecifiedAnonymousTransferCode	{ get; private set; }

			const 	string INVALID_ACCESS_TOKEN_VALUE = "";

			/// <summary>
			/// Only the failure branch reports to BITrackingManager, so a successful token exchange
			/// sends no tracking event here.
			/// </summary>
			public AccessTokenResult( string obtainedAccessToken, string fromAnonymousTransferCode, int httpStatusCode, int responseCode )
			{
				if ( responseCode == 0	&&
				 	 httpStatusCode == HTTP_SUCCESSFUL_RESULT      )
				{
					// Transfer code validated - we received an access token.
					Outcome = Status.Success;
					Value = obtainedAccessToken;
				}
				else
				{	
					Outcome = Status.CodeNotFound;
					Value = INVALID_ACCESS_TOKEN_VALUE;

					BITrackingManager.TrackAnonymousSharingActivationResult( fromAnonymousTransferCode, httpStatusCode );
				}

				// The code is stored for both outcomes, but IsValidFor also requires Success, so a
				// failed result never matches and the caller asks the server again.
				UserSpecifiedAnonymousTransferCode = fromAnonymousTransferCode;
			}

			/// <summary>
			/// Uses string equality, so the match is exact and case-sensitive.
			/// </summary>
			public bool IsValidFor( string anonymousTransferCode )
			{
				// Must match user's input - the access token is bound to the user's input data.
				bool isValidAccessToken = ( Outcome == Status.Success		  &&
											anonymousTransferCode == UserSpecifiedAnonymousTransferCode );
				return isValidAccessToken;
			}
		}

		public class EndResult
		{
			public enum Status
			{
				Success,
				Failure,
				Count
			}

			public Status Outcome { get; private set; }

			string AnonymousSharingAccessTokenArgument { get; set; }
			string AnonymousTransferCodeArgument { get; set; }

			public EndResult( string usedAnonymousSharingAccessToken, string fromAnonymousTransferCode, int httpStatusCode, int responseCode )
			{
				Outcome = ( responseCode == 0	&&
							httpStatusCode == HTTP_SUCCESSFUL_RESULT )
						  ? Status.Success
						  : Status.Failure;

				AnonymousSharingAccessTokenArgument = usedAnonymousSharingAccessToken;
				AnonymousTransferCodeArgument = fromAnonymousTransferCode;

				// Unlike AccessTokenResult, this tracks every outcome, and it reports the transfer
				// code rather than the access token.
				BITrackingManager.TrackAnonymousSharingActivationResult( AnonymousTransferCodeArgument, httpStatusCode );
			}

			/// <summary>
			/// All three must hold. Example: the same token paired with a different transfer code
			/// returns false.
			/// </summary>
			public bool IsValidFor( string anonymousSharingAccessToken, string anonymousTransferCode )
			{
				bool isValidSharingActivation =    ( Outcome == Status.Success						  &&
													 anonymousSharingAccessToken == AnonymousSharingAccessTokenArgument   &&
													 anonymousTransferCode == AnonymousTransferCodeArgument );
				return isValidSharingActivation;
			}
		}

		/// <summary>
		/// Shared by all three result classes as the HTTP status that a success requires.
		/// </summary>
		static int HTTP_SUCCESSFUL_RESULT = 200;		// Of course, only meaningful if used along with a successful response code

		public static string ANONYMOUS_TRANSFER_CODE_ARG_NAME 		= "anonymousTransferCode";
		public static string ANONYMOUS_SHARING_ACCESS_TOKEN_ARG_NAME 		= "anonymousSharingAccessToken";
	}
}
