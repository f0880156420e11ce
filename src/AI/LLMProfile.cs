namespace ElveBex.AI
{
    /// <summary>
    /// Профиль подключения к LLM, хранимый в Settings.AIParameters.
    /// </summary>
    public class LLMProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BaseUrl { get; set; }
        public string ApiUrl { get; set; }
        public string Model { get; set; }
        public string ApiKeyEnvironmentVariable { get; set; }
        public bool MinimizeTokens { get; set; }
        public bool EnableThinking { get; set; } = true;

        /// <summary>The profile lists show the profile by its name.</summary>
        public override string ToString() => Name;

        public LLMProfile Clone()
        {
            return (LLMProfile)MemberwiseClone();
        }
    }
}
