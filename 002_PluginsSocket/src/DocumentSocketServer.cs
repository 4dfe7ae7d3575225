using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentSocketServer
{
    WebSocketServer? _server = null;
    static public LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    static public LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }
    private int _startPort = 42870;
    public DocumentSocketServer()
    {
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(timeoutAfterLastAccess: TimeSpan.FromMinutes(10));
        DocumentCacheById = new LruCache<int?, BrowserMessage>(timeoutAfterLastAccess: TimeSpan.FromMinutes(10));

        var timer = new System.Timers.Timer()
        {
            AutoReset = true,
            Interval = 5 * 60 * 1000,
        };
        timer.Elapsed += Timer_Elapsed;
        timer.Start();
        SubscribeServer();
    }

    public static DocumentInfo? GetDocument(string? processName, int? processId)
    {
        BrowserMessage? message = GetDocumentMessage(processName, processId);
        if (message is null)
            return null;
        return GetDocument(message);
    }

    private static DocumentInfo? GetDocument(BrowserMessage message)
    {
        if (message.DocumentType is null)
            return GetLegacyDocument(message);
        var documentType = message.DocumentType;
        var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
        if (documentName is null)
            return null;
        var documentGroup = message.DocumentGroup ?? GetDocumentGroup(documentName, documentType);
        return new DocumentInfo()
        {
            DocumentGroupName = documentGroup,
            DocumentName = documentName,
            DocumentType = documentType,
            Title = message.Title,
        };
    }

    static private DocumentInfo? GetLegacyDocument(BrowserMessage message)
    {
        message.Document = message.Url;
        message.DocumentType = "ManicTime/WebSites";
        return GetDocument(message);
    }

    static string? GetDocumentName(string? document, string? documentType)
    {
        if (documentType == "ManicTime/WebSites")
            return UriParserHelper.TryParse(document)?.ToString();
        return document;
    }
    static string? GetDocumentGroup(string document, string documentType)
    {
        Uri? url;
        switch (documentType)
        {
            // For websites, group by host name
            case "ManicTime/WebSites":
                url = UriParserHelper.TryParse(document);
                if (url is null)
                    return null;
                return url.Host;

            // For files, group by file name,
            case "ManicTime/Files":
                return System.IO.Path.GetFileName(document);

            default:
                return document;
        }
    }
    public static bool? IsPrivate(string? processName, int? processId)
    {
        return GetDocumentMessage(processName, processId)?.IsPrivate;
    }

    static BrowserMessage? GetDocumentMessage(string? processName, int? processId)
    {
        BrowserMessage? message = DocumentCacheById.GetValueOrDefault(processId);
        message ??= DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
        return message;
    }
    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        SubscribeServer();
    }

    void SubscribeServer()
    {
        if (_server is not null)
            return;
        for (var i = 0; i < 10; i++)
        {
            try
            {
                int port = _startPort + i;
                _server = new WebSocketServer($"ws://127.0.0.1:{port}");
                _server.Log.Level = WebSocketSharp.LogLevel.Error;
                _server.Log.Output = (data, s) => ApplicationLog.WriteDebug(new Exception(data.ToString()));

                _server.AddWebSocketService<DocumentExtension>("/manictime-document");
                _server.Start();
                ApplicationLog.WriteInfo("Socket plugin: listening:" + (_startPort + i).ToString());
                break;
            }
            catch (Exception ex) when (ex.InnerException is SocketException socketException && socketException.NativeErrorCode == (int)SocketError.AddressAlreadyInUse)
            {
                ApplicationLog.WriteDebug($"Socket plugin: port {_startPort + i} already registered");
                _server = null;
                continue;

            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                _server = null;
                continue;
            }
        }
    }

    public static Dictionary<string, string> _mapProcessNames = new()
    {
        ["google chrome"] = "chrome",
        ["vivaldi"] = "chrome",
        ["chromium-browser"] = "chrome",
        ["brave"] = "chrome",
        ["msedge"] = "chrome",
        ["arc"] = "chrome",
        ["slimjet"] = "chrome",
        ["epic"] = "chrome",

        ["dragon"] = "chrome",
        ["dia"] = "chrome",

        ["zen"] = "firefox",
        ["waterfox"] = "firefox",
        ["librewolf"] = "firefox",
        ["floorp"] = "firefox",
    };
}
