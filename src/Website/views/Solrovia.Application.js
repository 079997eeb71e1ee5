/*
    Solrovia.Application: what every section of the admin page shares. The views answer JSON
    (the AJAX views), so requests go through request(), which parses the answer.
*/
var Solrovia = Solrovia || {};

Solrovia.Application = (function () {
    "use strict";

    // Sends a request; calls done(status, value) with the parsed JSON (or null when the body is
    // empty or no JSON).
    function request(method, url, body, headers, done) {
        var xhr = new XMLHttpRequest();
        xhr.open(method, url, true);
        if (headers) {
            Object.keys(headers).forEach(function (name) { xhr.setRequestHeader(name, headers[name]); });
        }
        xhr.onreadystatechange = function () {
            if (xhr.readyState !== 4) {
                return;
            }
            var value = null;
            try {
                value = xhr.responseText ? JSON.parse(xhr.responseText) : null;
            } catch (e) {
                value = null;
            }
            done(xhr.status, value);
        };
        xhr.send(body === undefined ? null : body);
        return xhr;
    }

    function getJson(url, done) {
        return request("GET", url, null, null, done);
    }

    function postJson(url, value, done) {
        return request("POST", url, JSON.stringify(value), { "Content-Type": "application/json" }, done);
    }

    function element(id) {
        return document.getElementById(id);
    }

    function setText(id, text) {
        element(id).textContent = (text === null || text === undefined) ? "" : String(text);
    }

    // Shows a line under a section; isError colours it as an error.
    function message(id, text, isError) {
        var target = element(id);
        target.textContent = text;
        target.className = isError ? "error" : "message";
    }

    // The event log sends its texts URL-encoded, a space as '+'.
    function urlDecode(text) {
        return decodeURIComponent(String(text).replace(/\+/g, " "));
    }

    function onReady(action) {
        if (document.readyState === "loading") {
            document.addEventListener("DOMContentLoaded", action);
        } else {
            action();
        }
    }

    return {
        request: request,
        getJson: getJson,
        postJson: postJson,
        element: element,
        setText: setText,
        message: message,
        urlDecode: urlDecode,
        onReady: onReady
    };
}());
