/*
 * Holds feature identifiers as string constants, each set through nameof so its value is exactly
 * its own member name.
 */
namespace Fenrilin.Api.Contracts
{
    public class Features
    {
        /// <summary>
        /// Renaming any constant also changes its string value, which then no longer matches values
        /// already stored or compared elsewhere.
        /// </summary>
        public const string Video = nameof(Video);

        public const string Call = nameof(Call);

        public const string VideoCall = nameof(VideoCall);

        public const string Search = nameof(Search);

        public const string AddEmoticon = nameof(AddEmoticon);

        public const string SpeechToText = nameof(SpeechToText);

        public const string RecommendedResponses = nameof(RecommendedResponses);

        public const string DisappearingMessages = nameof(DisappearingMessages);

        public const string AddAdditionalNumber = nameof(AddAdditionalNumber);
    }
}
