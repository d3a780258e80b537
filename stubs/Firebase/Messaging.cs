// Stands in for Firebase Cloud Messaging (Firebase.Messaging): hands out a push token of its own and raises messages the host sends.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Firebase.Messaging
{
    public class FirebaseMessage
    {
        public string From { get; set; }
        public string MessageId { get; set; }
        public IDictionary<string, string> Data { get; set; }
    }

    public class TokenReceivedEventArgs : EventArgs
    {
        public string Token { get; private set; }
        public TokenReceivedEventArgs(string token) { Token = token; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public FirebaseMessage Message { get; private set; }
        public MessageReceivedEventArgs(FirebaseMessage message) { Message = message; }
    }

    public static class FirebaseMessaging
    {
        // This install's registration token.
        public static readonly string Token = "fcm-" + Guid.NewGuid().ToString("N");
        static int message_count;

        /// A handler added here gets the token on a later frame.
        public static event EventHandler<TokenReceivedEventArgs> TokenReceived
        {
            add { Engine.Post(() => value(null, new TokenReceivedEventArgs(Token))); }
            remove { }
        }

        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// The host's way to deliver a data message: raises MessageReceived on a later frame.
        public static void Receive(IDictionary<string, string> data = null, string from = "stand-in")
        {
            FirebaseMessage message = new FirebaseMessage { From = from, MessageId = "m" + (++message_count), Data = data ?? new Dictionary<string, string>() };
            Engine.Post(() => { if (MessageReceived != null) MessageReceived(null, new MessageReceivedEventArgs(message)); });
        }
    }
}
