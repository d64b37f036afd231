/// <summary>
/// SanitizeLine must redact a Cookie value whose quote never closes through to the end of the line.
/// </summary>
public class BugReportRequestTests
{
    [Fact]
    public void A_cookie_header_with_an_unclosed_quote_is_redacted_to_the_end_of_the_line()
    {
        Assert.Equal("Cookie: [redacted]", BugReportRequest.SanitizeLine("Cookie: \"lang=en; seen=1"));
    }
}
