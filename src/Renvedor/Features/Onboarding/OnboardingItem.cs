/*
 * One onboarding slide; the JSON names title, text and img map to Heading, Description and Image.
 */
using System.Text.Json.Serialization;

namespace Renvedor.Features.Onboarding
{
    public class OnboardingItem
    {
        [JsonPropertyName("title")]
        public string Heading { get; set; }
        [JsonPropertyName("text")]
        public string Description { get; set; }
        [JsonPropertyName("img")]
        public string Image { get; set; }
    }
}
