// La barra: pinta l'estat que li envia MainForm i li torna els clics
const host = window.chrome.webview;
const tiles = document.getElementById("tiles");
const more = document.getElementById("more");
const info = document.getElementById("info");

host.addEventListener("message", e => draw(e.data));

function draw(state) {
  tiles.replaceChildren();
  if (state.state === "tiles") {
    for (const group of state.groups) {
      const box = document.createElement("div");
      box.className = "group";
      for (const item of group.items) {
        const tile = document.createElement("button");
        tile.className = "tile";
        tile.textContent = item.label;
        tile.title = item.hover || "";
        tile.dataset.url = item.url;
        if (group.color) tile.style.setProperty("--color", group.color);
        tile.onclick = () => host.postMessage({ type: "open", url: item.url });
        box.append(tile);
      }
      tiles.append(box);
    }
  } else {
    const message = document.createElement("span");
    message.className = "message";
    message.textContent = state.state === "loading" ? "Carregant…" : state.message || "";
    tiles.append(message);
  }
  const page = state.page || {};
  info.title = page.page == null ? "Cap pàgina de Business Central"
    : `Pàgina ${page.page} · ${page.section || "sense secció"}`;
  layout();
}

// Les rajoles que no caben s'amaguen darrere «Més», des del final
function layout() {
  const all = [...tiles.querySelectorAll(".tile")];
  all.forEach(t => t.hidden = false);
  tiles.querySelectorAll(".group").forEach(g => g.hidden = false);
  more.hidden = tiles.scrollWidth <= tiles.clientWidth;
  for (let i = all.length - 1; i >= 0 && tiles.scrollWidth > tiles.clientWidth; i--) {
    all[i].hidden = true;
    all[i].parentElement.hidden = [...all[i].parentElement.children].every(t => t.hidden);
  }
}

more.onclick = () => {
  const r = more.getBoundingClientRect();
  host.postMessage({
    type: "more",
    urls: [...tiles.querySelectorAll(".tile[hidden]")].map(t => t.dataset.url),
    x: Math.round(r.right * devicePixelRatio),
    y: Math.round(r.bottom * devicePixelRatio)
  });
};
info.onclick = () => host.postMessage({ type: "info" });
window.addEventListener("resize", layout);
host.postMessage({ type: "ready" });
