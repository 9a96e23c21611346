using System;
using PelneLia.Client;

// Uses ClientApp as a calling program would: parameters and two tokens go on the card, then a
// token and a challenge response come back.
public static class Example
{
    public static void Main()
    {
        ClientApp client = new ClientApp();
        client.TransferNaKartu_param("7", "123", "97", 3, 2);
        client.TransferNaKartu_token("111", "signature-1", "31");
        client.TransferNaKartu_token("222", "signature-2", "37");

        Console.WriteLine("token a from the card: " + client.TransferZKarty_token());
        int[] e = { 4, 5 };
        Console.WriteLine("challenge " + string.Concat(e) + " answered: " + string.Join(" ", client.TransferZKarty_eResponse(e)));

        client.PrepisTokenList(true);
        Console.WriteLine("token list erased; next token a: " + (client.TransferZKarty_token() ?? "(none)"));
    }
}
