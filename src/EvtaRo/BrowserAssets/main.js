// Runs in every document: gives the page the browser's local web API as window.fennotraBrowser.
// The API's port travels in the user agent ("FennotraPort/<port>").
(function () {
    var match = /FennotraPort\/(\d+)/.exec(navigator.userAgent);
    if (!match) {
        return;
    }
    var baseUrl = 'http://localhost:' + match[1] + '/api/';

    // GET without a body, POST with a JSON body; answers JSON or text, and an error answer
    // rejects with its message.
    function call(path, body) {
        var init = body === undefined
            ? { method: 'GET' }
            : { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body) };
        return fetch(baseUrl + path, init).then(function (response) {
            return response.text().then(function (text) {
                var isJson = (response.headers.get('Content-Type') || '').indexOf('json') >= 0;
                var value = !text ? null : isJson ? JSON.parse(text) : text;
                if (!response.ok) {
                    throw new Error(value && value.message);
                }
                return value;
            });
        });
    }

    window.fennotraBrowser = { baseUrl: baseUrl, call: call };
})();
