// The page's side of the protocol with Form1: aliceLoad and aliceCall are called by Form1,
// every message to it goes through window.chrome.webview.postMessage.
(() => {
  let player = null, generation = 0, loading = false;
  const post = message => window.chrome.webview.postMessage({ ...message, generation });
  // ExternalInterface.call of the SWF calls these window functions.
  for (const method of ["FlashToExe_LoadSwf", "FlashToExe_ChangeLanguage", "FlashToExe_UpdateMenu", "FlashToExe_ShowNavigation"])
    window[method] = (...args) => post({ type: "flash", method, args });
  const failed = text => { if (loading) { loading = false; post({ type: "loadError", text }); } };
  const consoleError = console.error.bind(console);
  console.error = (...args) => { consoleError(...args); const text = args.map(String).join(" "); post({ type: "log", level: "error", text }); failed(text); };
  window.aliceLoad = (file, language, token) => {
    generation = token;
    loading = true;
    player.ruffle().load({ url: "files/" + file, allowScriptAccess: true, parameters: { language } }).catch(e => failed(String(e)));
  };
  // Callbacks of ExternalInterface.addCallback stand on the player; none registered means no answer.
  window.aliceCall = (method, ...args) => typeof player?.[method] === "function" ? player[method](...args) : null;
  window.addEventListener("keydown", e => { if (e.key === "F12") { e.preventDefault(); post({ type: "diagnostics" }); } }, true);
  window.RufflePlayer = window.RufflePlayer || {};
  window.RufflePlayer.config = { autoplay: "on", unmuteOverlay: "hidden", splashScreen: false };
  window.addEventListener("DOMContentLoaded", () => {
    player = window.RufflePlayer.newest().createPlayer();
    player.addEventListener("loadedmetadata", () => { loading = false; post({ type: "loaded", metadata: player.ruffle().metadata }); });
    document.getElementById("player").appendChild(player);
    post({ type: "ready" });
  });
})();
