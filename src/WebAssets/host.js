// The bridge to the window (MainWindow.ReceiveMessage), loaded by both pages. Every value sent is a
// string. A call gets its answer as rpcResult: a message rejects it, else it resolves with result.
(function () {
  const webview = window.chrome.webview;
  const pending = new Map();
  let lastId = 0;

  const host = {
    // The pages set these.
    onStatus: () => {},
    onDevices: () => {},
    onFontSaved: () => {},

    send(action, fields) {
      webview.postMessage({ action, ...fields });
    },

    call(action, fields) {
      const requestId = String(++lastId);
      return new Promise((resolve, reject) => {
        pending.set(requestId, { resolve, reject });
        host.send(action, { ...fields, requestId });
      });
    },

    cancelPending() {
      for (const id of pending.keys()) host.send('cancelRequest', { id });
    },
  };

  webview.addEventListener('message', (event) => {
    const data = event.data;
    if (Array.isArray(data)) host.onDevices(data);
    else if (data.type === 'rpcResult') {
      const request = pending.get(data.requestId);
      if (!request) return;
      pending.delete(data.requestId);
      if ('message' in data) request.reject(new Error(data.message));
      else request.resolve(data.result);
    }
    else if (data.type === 'hostError') host.onStatus(data.message);
    else if (data.type === 'fontFileSaved') host.onFontSaved(data.payload);
  });

  window.addEventListener('error', (event) => host.send('log', { data: 'Page error: ' + event.message }));
  window.addEventListener('unhandledrejection', (event) =>
    host.send('log', { data: 'Unhandled rejection: ' + String(event.reason && event.reason.message || event.reason) }));

  window.host = host;
})();
