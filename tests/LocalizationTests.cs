using System.IO;
using System.Linq;
using TorvoLia;
using TorvoLia.Localization;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class LocalizationTests : TestBase
    {
        public LocalizationTests() => UnityLog.Install();

        // The file where LocalizationManager looks for a scene's language.
        static byte[] LanguageFile(string json)
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Languages", "Lobby-English.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(true));
            return File.ReadAllBytes(path);
        }

        [Fact]
        public void A_language_in_StreamingAssets_is_loaded_and_its_texts_served()
        {
            Engine.RealTime = true;
            LanguageFile("{\"DisplayName\":\"English\",\"TextGroups\":[{\"Texts\":[{\"Key\":\"hello\",\"Value\":\"Hello\"}]}]}");
            var manager = new LocalizationManager();
            Assert.True(manager.SetActiveLanguage(LanguageEnum.English,
                Path.Combine(Application.streamingAssetsPath, "Languages", "Lobby-English.json")));
            Assert.True(Engine.RunUntil(() => manager.GetActiveLanguage() == LanguageEnum.English, 120));
            Assert.Equal("Hello", manager.GetLocalizedText("hello"));
            Assert.Null(manager.GetLocalizedText("missing"));
        }

        [Fact]
        public void A_language_file_loads_and_duplicate_keys_are_refused()
        {
            Assert.Equal(0, LanguageLoader.LoadLanguage(LanguageFile(
                "{\"DisplayName\":\"English\",\"TextGroups\":[{\"Texts\":[{\"Key\":\"hello\",\"Value\":\"Hello\"}]}," +
                "{\"Texts\":[{\"Key\":\"bye\",\"Value\":\"Goodbye\"}]}]}"), out var language));
            Assert.Equal("English", language.DisplayName);
            Assert.Equal("Goodbye", language.TextGroups.SelectMany(g => g.Texts).Single(t => t.Key == "bye").Value);

            Assert.Equal(-2, LanguageLoader.LoadLanguage(LanguageFile(
                "{\"DisplayName\":\"English\",\"TextGroups\":[{\"Texts\":[{\"Key\":\"hello\",\"Value\":\"Hi\"}]}," +
                "{\"Texts\":[{\"Key\":\"hello\",\"Value\":\"Hello\"}]}]}"), out _));
        }

        [Fact]
        public void A_file_that_is_no_language_returns_minus_one_and_an_empty_language()
        {
            Assert.Equal(-1, LanguageLoader.LoadLanguage(LanguageFile("not json"), out var language));
            Assert.Null(language.DisplayName);
        }
    }
}
