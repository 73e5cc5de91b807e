using BelvoTo.Secrets;
using TorvoLia.UnityUtil;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class HashGeneratorTests : TestBase
    {
        [Fact]
        public void A_hashed_password_verifies_and_a_wrong_one_does_not()
        {
            string hash = HashGenerator.HashPassword("correct horse");
            Assert.True(HashGenerator.VerifyPassword("correct horse", hash));
            Assert.False(HashGenerator.VerifyPassword("wrong horse", hash));
            Assert.NotEqual(hash, HashGenerator.HashPassword("correct horse"));
            Assert.False(HashGenerator.VerifyPassword("correct horse", ""));
        }

        [Fact]
        public void Request_signatures_use_the_key_the_build_supplies()
        {
            var secret = ScriptableObject.CreateInstance<SecretHolder>();
            secret.Value = "Jefe";
            Engine.RegisterResource("Secrets/HmacKey", secret);
            // The key is read once per process: a scene test before this one may have read the host's.
            Fields.Set(typeof(HashGenerator).GetField("HmacKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null), "_initialized", false);
            // RFC 4231, test case 2.
            Assert.Equal("5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843",
                HashGenerator.ComputeHmacSha256("what do ya want for nothing?"));
        }
    }
}
