/*
 * Checks the static ValidatePolicyRequest against hand-built requests: a valid apply and disable
 * first, then malformed inputs, each of which must throw ArgumentException with an exact message.
 * Request fills in the default id and digest, and Refused compares the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class PolicyTests
{
    /// <summary>
    /// 24 lowercase hex characters, the identity shape the validator accepts.
    /// </summary>
    const string Id = "0123456789abcdef01234567";
    static readonly string Digest = new string('d', 64);

    static Dictionary<string, object> Request(string action, object[] chunks, string id = Id, string digest = null)
    {
        return new Dictionary<string, object> { { "id", id }, { "digest", digest ?? Digest }, { "action", action }, { "chunks", chunks } };
    }

    static void Refused(string message, Dictionary<string, object> request)
    {
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => RegionGuardService.ValidatePolicyRequest(request)).Message);
    }

    [Fact]
    public void ValidatePolicyRequestRules()
    {
        var chunks = new object[] { new[] { "10.0.0.1", "10.0.0.0/8", "10.0.0.1-10.0.0.9", "2001:db8::/32" } };
        // The valid policy maps id to generation, keeps the digest, and holds the very same chunks
        // array.
        var policy = (Dictionary<string, object>)RegionGuardService.ValidatePolicyRequest(Request("apply", chunks));
        Assert.Equal(Id, policy["generation"]);
        Assert.Equal(Digest, policy["digest"]);
        Assert.Same(chunks, policy["chunks"]);
        RegionGuardService.ValidatePolicyRequest(Request("disable", new object[0]));

        // An uppercase id and a 65-character digest both count as a bad identity.
        Refused("Invalid policy identity.", Request("apply", chunks, Id.ToUpper()));
        Refused("Invalid policy identity.", Request("apply", chunks, Id, Digest + "0"));
        Refused("Invalid firewall action.", Request("enable", chunks));
        // Apply needs at least one chunk, disable needs none, and 513 chunks is too many.
        Refused("Invalid rule count.", Request("apply", new object[0]));
        Refused("Invalid rule count.", Request("disable", chunks));
        Refused("Invalid rule count.", Request("apply", Enumerable.Repeat<object>(new[] { "10.0.0.1" }, 513).ToArray()));
        // Each chunk needs at least one address, and 257 addresses is too many.
        Refused("Invalid address count.", Request("apply", new object[] { new string[0] }));
        Refused("Invalid address count.", Request("apply", new object[] { Enumerable.Repeat("10.0.0.1", 257).ToArray() }));
        // A trailing space, a quote character or a 101-character string each make an address
        // invalid.
        Refused("Invalid network address.", Request("apply", new object[] { new[] { "10.0.0.1 " } }));
        Refused("Invalid network address.", Request("apply", new object[] { new[] { "10.0.0.1'" } }));
        Refused("Invalid network address.", Request("apply", new object[] { new[] { new string('1', 101) } }));
    }
}
