/*
 * Holds notifications and raw mail messages in memory under integer ids until they are handed to
 * the pickup folder. NotificationServices returns a new subsystem on every call, and each
 * subsystem has its own dictionary and counter, so an id means something only to the instance that
 * issued it. Callers create an entry, change it (resolve templates, or write bytes and edit
 * headers), then Submit it, which removes it. Any later use of that id, or of an id never issued,
 * throws KeyNotFoundException from the dictionary indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MEC.NotificationServices
{
    public interface INotificationServices
    {
        NotificationSubsystem GetNotifications();
    }

    /// <summary>The notification services: template notifications and whole messages, both sent through the pickup folder.</summary>
    public class NotificationServices : MarshalByRefObject, INotificationServices
    {
        public static object CreateInstance()
        {
            return new NotificationServices();
        }

        /// <summary>
        /// Returning null gives the remoted object an infinite lease, so it is not collected while
        /// clients still hold proxies to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public MessagingSubsystem GetMessaging()
        {
            return new MessagingSubsystem();
        }

        public NotificationSubsystem GetNotifications()
        {
            return new NotificationSubsystem();
        }
    }

    /// <summary>Template notifications by number.</summary>
    public class NotificationSubsystem : MarshalByRefObject
    {
        private readonly Dictionary<int, NotificationObject> _notifications = new Dictionary<int, NotificationObject>();
        private int _nextNotification;

        public int CreateNotification(string template)
        {
            // The counter is incremented before use, so the first id is 1 and 0 is never issued.
            var id = ++_nextNotification;
            _notifications[id] = new NotificationObject(template);
            return id;
        }

        public void ResolveTemplates(int notification, Hashtable values)
        {
            _notifications[notification].ResolveTemplates(values);
        }

        public void ResolveTemplates(int notification, string properties)
        {
            _notifications[notification].ResolveTemplates(properties);
        }

        /// <summary>
        /// The using block disposes the notification whether or not its Submit throws. The id is
        /// removed only after Submit returns.
        /// </summary>
        public void Submit(int notification, MessageEnvelope envelope)
        {
            using (var n = _notifications[notification])
                n.Submit(envelope);
            _notifications.Remove(notification);
        }
    }

    /// <summary>Whole messages by number: written in parts, their headers read and changed, then submitted.</summary>
    public class MessagingSubsystem : MarshalByRefObject
    {
        private readonly Dictionary<int, MemoryStream> _messages = new Dictionary<int, MemoryStream>();
        private int _nextMessage;

        public int CreateMessage()
        {
            var id = ++_nextMessage;
            _messages[id] = new MemoryStream();
            return id;
        }

        public void Write(int message, byte[] data)
        {
            _messages[message].Write(data, 0, data.Length);
        }

        public void Flush(int message)
        {
            _messages[message].Flush();
        }

        public string GetHeader(int message, string name)
        {
            // Only the head is searched. Group 2 is the value with any folded lines; each line
            // break followed by a space or tab is removed, then the result is trimmed. Example:
            // "Subject: Hi\r\n there" gives "Hi there". A missing header gives an empty string,
            // not null.
            var match = Header(name).Match(Headers(message));
            return match.Success ? Regex.Replace(match.Groups[2].Value, "\r?\n(?=[ \t])", string.Empty).Trim() : string.Empty;
        }

        public void SetHeader(int message, string name, string value)
        {
            var head = Headers(message);
            // body counts every byte after the head, including the blank-line separator. The
            // rewritten message is the new head followed by those untouched bytes. Example: "A:
            // 1\r\n\r\nxy" is 10 bytes with a 4-byte head, so body is 6; setting A to 22 gives "A:
            // 22" plus the same 6 bytes.
            var body = _messages[message].ToArray().Length - Encoding.UTF8.GetByteCount(head);
            var match = Header(name).Match(head);
            // Only the first matching header is replaced, keeping its name's spelling and its
            // colon. An absent header is put first.
            var newHead = match.Success
                ? head.Substring(0, match.Groups[2].Index) + " " + value + head.Substring(match.Groups[2].Index + match.Groups[2].Length)
                : name + ": " + value + "\r\n" + head;
            var content = _messages[message].ToArray();
            var rewritten = new MemoryStream();
            var bytes = Encoding.UTF8.GetBytes(newHead);
            rewritten.Write(bytes, 0, bytes.Length);
            rewritten.Write(content, content.Length - body, body);
            _messages[message] = rewritten;
        }

        public void Submit(int message, MessageEnvelope envelope)
        {
            PickupFolder.Submit(envelope, _messages[message].ToArray());
            _messages.Remove(message);
        }

        // The header lines of the message, up to the empty line before its body.
        private string Headers(int message)
        {
            var text = Encoding.UTF8.GetString(_messages[message].ToArray());
            var end = Regex.Match(text, "\r?\n\r?\n");
            // The head ends where the first blank line starts, so it excludes the line break that
            // closes its last header. With no blank line, the whole message counts as headers.
            return end.Success ? text.Substring(0, end.Index) : text;
        }

        // A header line, with its folded continuation lines.
        private static Regex Header(string name)
        {
            return new Regex("^(" + Regex.Escape(name) + "):((?:[^\r\n]*)(?:\r?\n[ \t][^\r\n]*)*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }
    }
}
