/*
 * Drives ClientApp against the in-process card and reads the card's state back through a second
 * proxy that OnCard builds on its own channel. The card keeps its parameters and token list in
 * static fields for the whole run, so each test either clears the token list first or compares
 * counts taken before and after its own calls. The card is personalised from AppConfig.xml, so
 * these tests pass only when it names Rijndael and a key file holding the same bytes as
 * encryption.key.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Text;
using PelneLia.Client;
using PelneLia.Client.EncryptionSink;
using PelneLia.Server;
using SmartCard.Runtime.Remoting.Channels.APDU;
using Xunit;

// One card and one channel name serve all the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ClientAppTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, but the card's state is not reset with it.
    /// </summary>
    private readonly ClientApp client = new ClientApp();

    // Joins the proxy to the card the way ClientApp does, with the given sink properties. A fresh
    // object URI makes remoting build this channel's sink chain instead of reusing a cached proxy.
    private static T OnCard<T>(Func<Service, T> read, Hashtable properties = null)
    {
        if (properties == null)
            properties = new Hashtable { ["algorithm"] = "Rijndael", ["key"] = File.ReadAllBytes("encryption.key") };
        // The order is formatter, then encryption sink, then the transport that the channel's
        // constructor appends at the end.
        IClientChannelSinkProvider provider = new APDUClientFormatterSinkProvider();
        provider.Next = new EncryptionClientSinkProvider(properties);
        APDUClientChannel channel = new APDUClientChannel("EncryptionSinkClient", provider);
        // Remoting refuses to register a second channel under a name already in use, so the
        // finally block must unregister it even when the read throws.
        ChannelServices.RegisterChannel(channel, false);
        try
        {
            return read((Service)Activator.GetObject(typeof(Service), "apdu://selfdiscover:33/" + Guid.NewGuid() + ".uri"));
        }
        finally
        {
            ChannelServices.UnregisterChannel(channel);
        }
    }

    [Fact]
    public void ParametersReachTheCardAsDigitArrays()
    {
        // Each digit string arrives as an int array, so "123" becomes { 1, 2, 3 }.
        client.TransferNaKartu_param("42", "123", "4567", 5, 3);

        Assert.Equal("42", OnCard(card => card.getC()));
        Assert.Equal(new[] { 1, 2, 3 }, OnCard(card => card.getW()));
        Assert.Equal(new[] { 4, 5, 6, 7 }, OnCard(card => card.getQ()));
        Assert.Equal(5, OnCard(card => card.getMAP()));
    }

    [Fact]
    public void TokenGoesOnTheCard()
    {
        // Clearing first makes the count of 1 independent of tokens left by earlier tests.
        client.PrepisTokenList(true);

        Assert.True(client.TransferNaKartu_token("11", "sig", "31"));
        Assert.Equal(1, OnCard(card => card.getCount()));
    }

    [Fact]
    public void TokenListIsErasedOnlyWhenAsked()
    {
        client.TransferNaKartu_token("11", "sig", "31");
        // The count is taken first because earlier tests may have left tokens;
        // PrepisTokenList(false) must leave it unchanged.
        int count = OnCard(card => card.getCount());

        client.PrepisTokenList(false);
        Assert.Equal(count, OnCard(card => card.getCount()));
        client.PrepisTokenList(true);
        Assert.Equal(0, OnCard(card => card.getCount()));
    }

    [Fact]
    public void OldestTokenComesBackWithItsModulus()
    {
        client.PrepisTokenList(true);
        client.TransferNaKartu_token("11", "sig1", "31");
        client.TransferNaKartu_token("22", "sig2", "37");

        // Tokens come back oldest first: "11" is returned, its r "31" becomes t_r, and only "22"
        // stays.
        Assert.Equal("11", client.TransferZKarty_token());
        Assert.Equal("31", OnCard(card => card.getT_r()));
        Assert.Equal(1, OnCard(card => card.getCount()));
    }

    [Fact]
    public void ChallengeIsAnswered()
    {
        // The card answers with w = 123 and q = 97.
        client.TransferNaKartu_param("7", "123", "97", 3, 2);
        // An empty challenge fails on the card; the channel must still be closed for the next call.
        Assert.ThrowsAny<Exception>(() => client.TransferZKarty_eResponse(new int[0]));

        // 45 * 123 mod 97 = 6
        Assert.Equal(new[] { 6 }, client.TransferZKarty_eResponse(new[] { 4, 5 }));
    }

    [Fact]
    public void ChannelEncryptsWithTheConfiguredKeyAndShowsPlainStreams()
    {
        string request = null, answer = null;
        Hashtable properties = new Hashtable
        {
            ["algorithm"] = "Rijndael",
            ["key"] = File.ReadAllBytes("encryption.key"),
            ["_outStreamDelegate"] = new InputOutputStreamProcessorDelegate(s => { request = Encoding.UTF8.GetString(s.ToArray()); return s; }),
            ["_inStreamDelegate"] = new InputOutputStreamProcessorDelegate(s => { answer = Encoding.UTF8.GetString(s.ToArray()); return s; }),
        };
        // With w = 1 and q = 7 given, only the c value "314159" matters here.
        client.TransferNaKartu_param("314159", "1", "7", 1, 1);

        Assert.Equal("314159", OnCard(card => card.getC(), properties));
        // Readable text here means the out delegate sees the request before it is encrypted and
        // the in delegate sees the answer after it is decrypted.
        Assert.Contains("getC", request);
        Assert.Contains("314159", answer);
        // A formatted answer ends with its end record, 0x0B: no ciphertext may be left behind it.
        Assert.Equal('\v', answer[answer.Length - 1]);

        // A valid 16-byte Rijndael key that differs from the card's, so the card cannot decrypt
        // the request and the call fails.
        properties["key"] = Encoding.ASCII.GetBytes("0123456789abcdef");
        Assert.ThrowsAny<Exception>(() => OnCard(card => card.getCount(), properties));
        // A property table with no key is refused when the provider is built.
        Assert.Throws<ArgumentException>(() => new EncryptionClientSinkProvider(new Hashtable { ["algorithm"] = "Rijndael" }));
    }

    [Fact]
    public void BadInputIsRefusedBeforeTheCardIsTouched()
    {
        // Cleared first so the final count of 0 shows that none of the refused token calls reached
        // the card.
        client.PrepisTokenList(true);

        // Non-digit a or r values, an r of 33 digits, non-digit or overlong parameters, a fourth
        // argument of -1 or 10 and a fifth of 4 are each refused.
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_token("1x", "sig", "31"));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_token("11", "sig", "3x"));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_token("11", "sig", new string('1', 33)));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("x", "1", "1", 1, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "x", "1", 1, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "1", "x", 1, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "1", new string('1', 33), 1, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "1", "1", -1, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "1", "1", 10, 1));
        Assert.Throws<InvalidDataException>(() => client.TransferNaKartu_param("1", "1", "1", 1, 4));
        // Only the token calls can be checked this way; the count says nothing about refused
        // parameter calls.
        Assert.Equal(0, OnCard(card => card.getCount()));
    }
}
