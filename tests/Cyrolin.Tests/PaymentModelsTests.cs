/*
 * Checks the payment-provider models against Newtonsoft.Json. Requests are serialized and
 * inspected as a JObject for field names, enum spellings, defaults and omitted optionals, then
 * read back. Responses are read from server-shaped JSON, and one missing a required field must
 * throw. The 400 error wrapper picks its model from the "type" field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Purchasing.PaymentProviderService.Models;
using Token = UnityEngine.Purchasing.PaymentProviderService.Models.OrderRequestExternalTransactionTokensInner;
using OneOf = UnityEngine.Purchasing.PaymentProviderService.Models.InitiatePaymentProviderOrder400ResponseOneOf;

public class PaymentModelsTests
{
    static Player APlayer() => new Player("en-US", new PlayerIdentity(), "p1");

    [Fact]
    public void Order_request_round_trips_through_json()
    {
        var session = Guid.NewGuid();
        // uiMode is not passed, so the "hosted" checked below is the model's own default. Country,
        // display name and token type stay unset to show that unset optionals are left out of the
        // JSON.
        var request = new OrderRequest(APlayer(), "USD", skus: new List<string> { "gold_100" },
            externalTransactionTokens: new List<Token> { new Token(Token.StoreOptions.Apple, "tok") },
            redirectUrls: new OrderRequestRedirectUrls("https://ok"), linkOutSessionId: session,
            metadata: new Dictionary<string, string> { { "k", "v" } });
        string json = JsonConvert.SerializeObject(request);
        var o = JObject.Parse(json);
        Assert.Equal("hosted", (string)o["uiMode"]);
        // The store enum is written as the lower-case string "apple".
        Assert.Equal("apple", (string)o["externalTransactionTokens"][0]["store"]);
        Assert.False(((JObject)o["externalTransactionTokens"][0]).ContainsKey("type"));
        Assert.False(((JObject)o["player"]).ContainsKey("displayName"));
        Assert.False(o.ContainsKey("country"));

        // Reading the same text back must restore each value that was set, the Guid session id and
        // the metadata entry included.
        var back = JsonConvert.DeserializeObject<OrderRequest>(json);
        Assert.Equal(("en-US", "p1", "USD"), (back.Player.Locale, back.Player.PlayerId, back.Currency));
        Assert.NotNull(back.Player.Identity);
        Assert.Equal(new[] { "gold_100" }, back.Skus);
        Assert.Equal((Token.StoreOptions.Apple, "tok"), (back.ExternalTransactionTokens[0].Store, back.ExternalTransactionTokens[0].Token));
        Assert.Equal(session, back.LinkOutSessionId);
        Assert.Equal("https://ok", back.RedirectUrls.SuccessUrl);
        Assert.Equal("v", back.Metadata["k"]);
    }

    [Fact]
    public void Order_request_writes_required_fields_and_drops_empty_optionals()
    {
        // An explicit null player is still written as JSON null, while an explicit null uiMode
        // drops the key, so these two fields serialize nulls differently.
        var o = JObject.Parse(JsonConvert.SerializeObject(new OrderRequest(null, "EUR", skus: new List<string>(), uiMode: null)));
        Assert.Equal(JTokenType.Null, o["player"].Type);
        Assert.Empty((JArray)o["skus"]);
        Assert.False(o.ContainsKey("uiMode"));
        Assert.False(o.ContainsKey("linkOutSessionId"));
        Assert.False(o.ContainsKey("deviceInfo"));

        // An identity with nothing set writes as an empty object, and the request adds no other
        // keys.
        Assert.Equal("{\"identity\":{}}", JsonConvert.SerializeObject(new LinkOutSessionRegisterRequest(new PlayerIdentity())));
    }

    [Fact]
    public void Order_response_reads_what_the_server_sends()
    {
        var id = Guid.NewGuid();
        var r = JsonConvert.DeserializeObject<OrderResponse>("{\"id\":\"" + id + "\",\"status\":\"pending\"," +
            "\"createdAt\":\"2024-05-01T10:00:00Z\",\"updatedAt\":\"2024-05-01T10:01:00Z\",\"uiMode\":\"embedded\"," +
            "\"embeddedInfo\":{\"clientSecret\":\"cs\",\"publishableKey\":\"pk\"},\"lineItems\":[{\"sku\":\"gold_100\"}]," +
            "\"fulfilledAt\":\"2024-05-01T10:02:00Z\"}");
        Assert.Equal((id, "pending", "cs", "gold_100"), (r.Id, r.Status, r.EmbeddedInfo.ClientSecret, r.LineItems[0].Sku));
        // ToUniversalTime keeps this check right whether the Z timestamp is read as UTC or as
        // local time.
        Assert.Equal(new DateTime(2024, 5, 1, 10, 2, 0), r.FulfilledAt.Value.ToUniversalTime());

        // Absent lists and dates stay null, and the absent projectId stays Guid.Empty instead of
        // failing.
        var bare = JsonConvert.DeserializeObject<OrderResponse>("{\"id\":\"" + id + "\",\"status\":\"paid\"," +
            "\"createdAt\":\"2024-05-01T10:00:00Z\",\"updatedAt\":\"2024-05-01T10:00:00Z\"}");
        Assert.Null(bare.LineItems);
        Assert.Null(bare.FulfilledAt);
        Assert.Equal(Guid.Empty, bare.ProjectId);

        var sessionId = Guid.NewGuid();
        Assert.Equal(sessionId, JsonConvert.DeserializeObject<LinkOutSessionRegisterResponse>(
            "{\"linkOutSessionId\":\"" + sessionId + "\"}").LinkOutSessionId);
        var providers = JsonConvert.DeserializeObject<PaymentProvidersResponse>("{\"providers\":[\"stripe\"],\"paymentOptionsPopupEnabled\":true}");
        Assert.Equal(new[] { "stripe" }, providers.Providers);
        Assert.True(providers.PaymentOptionsPopupEnabled);
    }

    /// <summary>
    /// Each row lacks one field that the full payloads above carry: id for OrderResponse,
    /// clientSecret for the embedded info and paymentOptionsPopupEnabled for the providers list.
    /// </summary>
    [Theory]
    [InlineData(typeof(OrderResponse), "{\"status\":\"paid\",\"createdAt\":\"2024-05-01T10:00:00Z\",\"updatedAt\":\"2024-05-01T10:00:00Z\"}")]
    [InlineData(typeof(OrderResponseEmbeddedInfo), "{\"publishableKey\":\"pk\"}")]
    [InlineData(typeof(PaymentProvidersResponse), "{\"providers\":[]}")]
    public void Responses_missing_a_required_field_are_rejected(Type type, string json)
    {
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject(json, type));
    }

    [Fact]
    public void Error_400_is_read_by_its_type()
    {
        // FromJson and the JsonConvert path both choose the model by the "type" string, and a null
        // input through either gives null.
        Assert.Equal(typeof(ValidationErrorResponse), OneOf.FromJson("{\"type\":\"problems/validation\",\"title\":\"bad\"}").Type);
        Assert.Equal(typeof(BasicErrorResponse), JsonConvert.DeserializeObject<OneOf>("{\"type\":\"BasicErrorResponse\",\"status\":400}").Type);
        Assert.Null(OneOf.FromJson(null));
        Assert.Null(JsonConvert.DeserializeObject<OneOf>("null"));
    }

    [Fact]
    public void Error_400_without_a_known_type_fails()
    {
        // A missing "type" key throws MissingFieldException, and a known type in other letter case
        // throws ArgumentException, so matching is case-sensitive. Writing a wrapper back to JSON
        // throws.
        Assert.Throws<MissingFieldException>(() => OneOf.FromJson("{}"));
        Assert.Throws<ArgumentException>(() => OneOf.FromJson("{\"type\":\"Problems/Validation\"}"));
        Assert.Throws<NotImplementedException>(() =>
            JsonConvert.SerializeObject(new OneOf(null, typeof(BasicErrorResponse))));
    }
}
