/*
 * Receives macOS open-documents Apple events and hands their file paths to a managed callback on
 * the UI thread. Register stores the callback, creates one runtime class with a handler method and
 * a single instance of it, and installs that instance with NSAppleEventManager. When an event
 * arrives, HandleOpenDocuments reads the direct-object descriptor and makes each item into a path
 * through its file URL or, failing that, its string value. Non-empty results are posted to the
 * dispatcher. Off macOS, Register does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace ZendeLia.Sender.App;

internal static class MacOpenDocumentEvents
{
    private const uint KCoreEventClass = 0x61657674; // aevt
    private const uint KAEOpenDocuments = 0x6F646F63; // odoc
    private const uint KeyDirectObject = 0x2D2D2D2D; // ----
    private static readonly object SyncRoot = new();
    private static readonly ObjectiveCAppleEventAction Callback = HandleOpenDocuments;
    private static nint _targetClass;
    private static nint _target;
    private static nint _handlerSelector;
    /// <summary>
    /// Set by Register, with the last call winning, and read by the native handler.
    /// </summary>
    private static Action<IReadOnlyList<string>>? _openDocuments;

    internal static void Register(Action<IReadOnlyList<string>> openDocuments)
    {
        if (!App.IsMacOS)
        {
            return;
        }

        // Stored before the handler is installed, so an early event already finds the callback.
        _openDocuments = openDocuments;
        EnsureObjectiveCClass();

        var manager = objc_getClass("NSAppleEventManager");
        if (manager == IntPtr.Zero)
        {
            return;
        }

        var sharedManager = objc_msgSend_IntPtr(manager, sel_registerName("sharedAppleEventManager"));
        // A zero _target means the handler instance could not be created, so no handler is
        // installed.
        if (sharedManager == IntPtr.Zero || _target == IntPtr.Zero)
        {
            return;
        }

        // NSAppleEventManager replaces any handler already set for this event class and ID with
        // this target and selector.
        objc_msgSend_void_IntPtr_IntPtr_uint_uint(
            sharedManager,
            sel_registerName("setEventHandler:andSelector:forEventClass:andEventID:"),
            _target,
            _handlerSelector,
            KCoreEventClass,
            KAEOpenDocuments);
    }

    private static void EnsureObjectiveCClass()
    {
        if (_targetClass != IntPtr.Zero)
        {
            return;
        }

        lock (SyncRoot)
        {
            if (_targetClass != IntPtr.Zero)
            {
                return;
            }

            _handlerSelector = sel_registerName("jaldevioOpenDocuments:withReplyEvent:");
            // A zero result means the class name is already registered, so that class is reused
            // without adding the method. The "v@:@@" encoding stands for void, self, a selector
            // and two objects: the event and the reply.
            var cls = objc_allocateClassPair(objc_getClass("NSObject"), "JaldeVioOpenDocumentEventTarget", 0);
            if (cls == IntPtr.Zero)
            {
                cls = objc_getClass("JaldeVioOpenDocumentEventTarget");
            }
            else
            {
                var implementation = Marshal.GetFunctionPointerForDelegate(Callback);
                class_addMethod(cls, _handlerSelector, implementation, "v@:@@");
                objc_registerClassPair(cls);
            }

            _targetClass = cls;
            // One shared instance is created under the lock, and Register passes it to the event
            // manager.
            _target = objc_msgSend_IntPtr(objc_msgSend_IntPtr(_targetClass, sel_registerName("alloc")), sel_registerName("init"));
        }
    }

    /// <summary>
    /// Paths are read synchronously, while the event descriptor is still valid during the native
    /// call, and only the managed list is handed on.
    /// </summary>
    private static void HandleOpenDocuments(nint self, nint command, nint eventDescriptor, nint replyDescriptor)
    {
        var paths = ExtractPaths(eventDescriptor);
        if (paths.Count == 0 || _openDocuments is null)
        {
            return;
        }

        // Posting runs the callback on the UI thread after the handler has returned.
        Dispatcher.UIThread.Post(() => _openDocuments(paths));
    }

    private static unsafe List<string> ExtractPaths(nint eventDescriptor)
    {
        if (eventDescriptor == IntPtr.Zero)
        {
            return [];
        }

        var direct = objc_msgSend_IntPtr_uint(eventDescriptor, sel_registerName("paramDescriptorForKeyword:"), KeyDirectObject);
        if (direct == IntPtr.Zero)
        {
            return [];
        }

        var paths = new List<string>();
        // A non-list descriptor reports zero or fewer items and is read as one document. Apple
        // event list indices start at 1: a count of 3 reads items 1, 2 and 3.
        var count = objc_msgSend_nint(direct, sel_registerName("numberOfItems"));
        if (count <= 0)
        {
            AddPathFromDescriptor(direct, paths);
            return paths;
        }

        for (nint index = 1; index <= count; index = checked(index + 1))
        {
            var item = objc_msgSend_IntPtr_nint(direct, sel_registerName("descriptorAtIndex:"), index);
            AddPathFromDescriptor(item, paths);
        }

        return paths;
    }

    private static void AddPathFromDescriptor(nint descriptor, List<string> paths)
    {
        if (descriptor == IntPtr.Zero)
        {
            return;
        }

        // A file URL is tried first, and the string value is the fallback when the descriptor does
        // not convert to a URL.
        var url = objc_msgSend_IntPtr(descriptor, sel_registerName("fileURLValue"));
        if (url != IntPtr.Zero)
        {
            var path = objc_msgSend_IntPtr(url, sel_registerName("path"));
            AddString(path, paths);
            return;
        }

        var value = objc_msgSend_IntPtr(descriptor, sel_registerName("stringValue"));
        AddString(value, paths);
    }

    private static void AddString(nint nsString, List<string> paths)
    {
        if (nsString == IntPtr.Zero)
        {
            return;
        }

        // The UTF-8 C string is copied into a managed string. A null pointer or a blank value is
        // not added.
        var utf8 = objc_msgSend_IntPtr(nsString, sel_registerName("UTF8String"));
        var value = Marshal.PtrToStringUTF8(utf8);
        if (!string.IsNullOrWhiteSpace(value))
        {
            paths.Add(value);
        }
    }

    /// <summary>
    /// Its signature matches the "v@:@@" encoding registered for the handler selector.
    /// </summary>
    private delegate void ObjectiveCAppleEventAction(nint self, nint command, nint eventDescriptor, nint replyDescriptor);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern bool class_addMethod(nint cls, nint name, nint imp, string types);

    [DllImport("/usr/lib/libobjc.A.dylib", CharSet = CharSet.Ansi)]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_uint(nint receiver, nint selector, uint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_nint(nint receiver, nint selector, nint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_nint(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_IntPtr_IntPtr_uint_uint(nint receiver, nint selector, nint firstValue, nint secondValue, uint thirdValue, uint fourthValue);
}
