/*
 * Extension helpers: one makes WPF finish queued rendering work for an element, and the others
 * read and set a StreamReader's position on its underlying stream.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Contracts
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// A single reusable no-op, so each Refresh call does not allocate a new delegate.
        /// </summary>
        private static readonly Action EmptyDelegate = delegate() { };
        
        public static void Refresh(this UIElement uiElement)
        {
            // Invoke blocks until the dispatcher reaches Render priority, so queued layout and
            // render work at that priority or higher runs first.
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        public static long GetPosition(this StreamReader streamReader)
        {
            // The reader keeps decoded characters in a private buffer. charPos is the next unread
            // index and charLen is the filled length, so both are read by reflection.
            int charpos = (int)streamReader.GetType().InvokeMember
                ("charPos", System.Reflection.BindingFlags.DeclaredOnly |
                                          System.Reflection.BindingFlags.Public |
                                          System.Reflection.BindingFlags.NonPublic |
                                          System.Reflection.BindingFlags.Instance |
                                          System.Reflection.BindingFlags.GetField, null, streamReader, null);
            int charlen = (int)streamReader.GetType().InvokeMember
                ("charLen", System.Reflection.BindingFlags.DeclaredOnly |
                                          System.Reflection.BindingFlags.Public |
                                          System.Reflection.BindingFlags.NonPublic |
                                          System.Reflection.BindingFlags.Instance |
                                          System.Reflection.BindingFlags.GetField, null, streamReader, null);
            // Takes back the buffered characters not yet consumed. For example, stream at 1024,
            // charLen 1024 and charPos 10 gives 10.
            return streamReader.BaseStream.Position - charlen + charpos;
        }
        
        public static void SetPosition(this StreamReader streamReader, long position)
        {
            streamReader.BaseStream.Seek(position, SeekOrigin.Begin);
            // Without this, the reader would keep returning characters from the buffer it filled
            // before the seek.
            streamReader.DiscardBufferedData();
        }
    }
}
