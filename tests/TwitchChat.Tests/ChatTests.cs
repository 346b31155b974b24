/*
 * Runs a scripted session on a fresh config joined to somechannel, sending a chat line with a
 * Kappa emote, an empty bits cheer and a sub USERNOTICE. The screen dump then has its noparse tags
 * stripped, so the checks read visible text. Chat lines carry the coloured name; the notice line
 * does not.
 */
using Xunit;

namespace TwitchChat.Tests;

public class ChatTests
{
    [Fact]
    public void ConfiguredChannelShowsMessageCheerAndSubInTheWindow()
    {
        string dir = ExampleRun.NewConnectedConfigDir();

        string output = ExampleRun.Run(dir, "wait 1",
            "irc @badges=subscriber/12;color=#1E90FF;display-name=Ann;emotes=25:6-10 :ann!ann@ann.tmi.twitch.tv PRIVMSG #somechannel :hello Kappa",
            "irc @bits=100;color=#FF0000;display-name=Bo :bo!bo@bo.tmi.twitch.tv PRIVMSG #somechannel :",
            "irc @display-name=Cy;login=cy;msg-id=sub;msg-param-sub-plan=1000 :tmi.twitch.tv USERNOTICE #somechannel",
            "wait 1", "screen").Replace("<noparse>", "").Replace("</noparse>", "");

        Assert.Contains("ToggleKeyLabel: [F11] Channel: somechannel", output);
        // The emote's download takes over 3 s to fail (retries), so it still reads as its placeholder.
        Assert.Contains("MessageContainer/Text: <color=#1E90FF>Ann</color>: hello [Kappa] \n", output);
        Assert.Contains("MessageContainer/Text: <color=#FF0000>Bo</color>: cheered 100 bits! \n", output);
        Assert.Contains("MessageContainer/Text: Cy subscribed with a Tier 1 sub! \n", output);
    }
}
