/*
 * Tests for the Korean particles after a version number (Ko, used in the update status lines)
 * and for when the licence notice band shows (License.ShowNotice, on both sides of 2027-01-01).
 */
using System;
using Xunit;

namespace SoundDeck.Tests
{
    public sealed class NoticeTests
    {
        [Theory]
        [InlineData("2.1.0", "2.1.0 을", "2.1.0 으로")]   // 영: consonant
        [InlineData("2.1.1", "2.1.1 을", "2.1.1 로")]     // 일: ㄹ takes 로
        [InlineData("2.1.2", "2.1.2 를", "2.1.2 로")]     // 이: vowel
        [InlineData("2.1.6", "2.1.6 을", "2.1.6 으로")]   // 육: consonant
        [InlineData("2.1.8", "2.1.8 을", "2.1.8 로")]     // 팔: ㄹ takes 로
        public void ParticlesFollowTheLastDigitsReading(string version, string eul, string euro)
        {
            Assert.Equal(eul, Ko.Eul(version));
            Assert.Equal(euro, Ko.Euro(version));
        }

        [Fact]
        public void NoticeShowsOnlyBefore2027UnlessHidden()
        {
            Assert.True(License.ShowNotice(new DateTime(2026, 12, 31, 23, 59, 59), false));
            Assert.False(License.ShowNotice(new DateTime(2027, 1, 1), false));
            Assert.False(License.ShowNotice(new DateTime(2026, 11, 28), true));
        }
    }
}
