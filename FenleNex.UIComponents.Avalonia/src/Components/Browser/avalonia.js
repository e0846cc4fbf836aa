// Bridge script run by NativeWebViewViewModel after every navigation (embedded resource).
// Page -> .NET goes through NativeWebView's invokeCSharpAction(string); .NET -> page calls
// DotNet._completeCall(callId, success, resultJson) with the answer to an "InvokeMethod" message
// (JSRuntime.cs, JSInvocationMessage.cs).
(function () {
    'use strict';
    if (window.DotNet && window.DotNet._completeCall) return;

    var nextCallId = 1;
    var pending = {};

    function send(message) {
        var text = JSON.stringify(message);
        if (typeof window.invokeCSharpAction === 'function') window.invokeCSharpAction(text);
        else throw new Error('invokeCSharpAction is not available');
    }

    // A .NET object handed to script; the C# converter writes it as {"__dotNetObject": id}.
    function DotNetObject(id) { this._id = id; }
    DotNetObject.prototype.invokeMethodAsync = function (methodIdentifier) {
        return invoke(null, methodIdentifier, this._id, Array.prototype.slice.call(arguments, 1));
    };

    // Turns every {"__dotNetObject": id} inside a value into a DotNetObject.
    function revive(value) {
        if (value === null || typeof value !== 'object' || value instanceof DotNetObject) return value;
        if (typeof value.__dotNetObject === 'number') return new DotNetObject(value.__dotNetObject);
        for (var key in value) if (Object.prototype.hasOwnProperty.call(value, key)) value[key] = revive(value[key]);
        return value;
    }

    function invoke(assemblyName, methodIdentifier, dotNetObjectId, args) {
        var callId = nextCallId++;
        return new Promise(function (resolve, reject) {
            pending[callId] = { resolve: resolve, reject: reject };
            var message = { type: 'InvokeMethod', callId: callId, methodIdentifier: methodIdentifier, args: args || [] };
            if (assemblyName != null) message.assemblyName = assemblyName;
            if (dotNetObjectId != null) message.dotNetObjectId = dotNetObjectId;
            try { send(message); } catch (e) { delete pending[callId]; reject(e); }
        });
    }

    window.DotNet = {
        DotNetObject: DotNetObject,
        revive: revive,
        invokeMethodAsync: function (assemblyName, methodIdentifier) {
            return invoke(assemblyName, methodIdentifier, null, Array.prototype.slice.call(arguments, 2));
        },
        // On success resultJson is the JSON of the result; on failure it is the error text.
        _completeCall: function (callId, success, resultJson) {
            var call = pending[callId];
            if (!call) return;
            delete pending[callId];
            if (!success) { call.reject(new Error(resultJson)); return; }
            var result;
            try { result = resultJson == null || resultJson === '' ? null : revive(JSON.parse(resultJson)); }
            catch (e) { call.reject(e); return; }
            call.resolve(result);
        }
    };

    // A page that already received its view model before this script ran gets it revived now.
    if (window.webAppViewModel) window.webAppViewModel = revive(window.webAppViewModel);
})();
