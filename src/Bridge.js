// DalreLix bridge: runs in every document before the page's own scripts.
// The app seeds __INIT__ with its state (snapshot + version + deviceId); the page reads it from
// window.__scInit and sends commands with window.scCall(cmd, ...args). The page defines
// window.__scSnap (state pushes) and window.scNative (events) for the app to call.
(function () {
  window.__scInit = __INIT__;
  window.scCall = function (cmd) {
    var args = Array.prototype.slice.call(arguments, 1);
    window.chrome.webview.postMessage(JSON.stringify({ cmd: cmd, args: args }));
  };
})();
