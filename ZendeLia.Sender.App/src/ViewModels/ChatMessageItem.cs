/*
 * Holds one chat line for display, built either from a received SenderChatMessage or from text the
 * local user typed. Both factories fill in a fallback author name when one is blank and format the
 * time as local hours and minutes.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;
using System;
using System.Runtime.Versioning;

namespace ZendeLia.Sender.App.ViewModels;

public sealed class ChatMessageItem
{
    public required string Author { get; init; }
    public required string Content { get; init; }
    public required string TimestampText { get; init; }
    public bool IsMine { get; init; }
    /// <summary>
    /// The view shows this label rather than Author, so an outgoing item always reads "You" here.
    /// </summary>
    public string SenderLabel => IsMine ? "You" : Author;

    public static ChatMessageItem Incoming(SenderChatMessage message) =>
        new()
        {
            Author = string.IsNullOrWhiteSpace(message.SenderName) ? "Receiver" : message.SenderName,
            Content = message.Content,
            TimestampText = message.ReceivedAtUtc.ToLocalTime().ToString("HH:mm"),
            IsMine = false
        };

    public static ChatMessageItem Outgoing(string currentUser, string content) =>
        new()
        {
            Author = string.IsNullOrWhiteSpace(currentUser) ? "You" : currentUser,
            Content = content,
            TimestampText = DateTime.Now.ToString("HH:mm"),
            IsMine = true
        };
}
