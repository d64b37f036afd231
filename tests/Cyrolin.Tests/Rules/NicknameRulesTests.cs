/// <summary>
/// Checks the two name rules: IsValid for names a player chooses, and the looser IsStoredName for
/// names already kept.
/// </summary>
public class NicknameRulesTests
{
    [Theory]
    [InlineData("Abc", true)]
    [InlineData("Ab", false)]
    [InlineData("Abcdefghij12", true)]
    [InlineData("Abcdefghij123", false)]
    [InlineData("1abc", false)]
    [InlineData("Jos\u00e9", false)]
    [InlineData("ab_c", false)]
    [InlineData("ADMIN", false)]
    [InlineData("admin1", true)]
    [InlineData(null, false)]
    public void A_nickname_is_3_to_12_ascii_letters_or_digits_led_by_a_letter_and_not_a_whole_reserved_name(string name, bool valid)
    {
        Assert.Equal(valid, NicknameRules.IsValid(name));
    }

    [Theory]
    [InlineData("Abcdefghijklmnopqrstuvwxy", true)]
    [InlineData("Abcdefghijklmnopqrstuvwxyz", false)]
    [InlineData("", false)]
    public void A_stored_name_takes_any_text_up_to_25_characters(string name, bool stored)
    {
        // 25 characters pass and 26 do not; an empty string is refused.
        Assert.Equal(stored, NicknameRules.IsStoredName(name));
    }
}
