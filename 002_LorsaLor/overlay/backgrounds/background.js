// Shared by every background theme: the name and caption from the address, and a drawing loop
// that calls the theme's own scenery(ctx, width, height, seconds) once a display frame. The studio
// posts {"type":"pause"} while nobody sees the background and {"type":"resume"} when they do; a
// paused page draws nothing at all.
(() => {
  const query = new URLSearchParams(location.search);
  document.getElementById("name").textContent = query.get("name") || "";
  document.getElementById("caption").textContent = query.get("caption") || "";

  const canvas = document.getElementById("scene");
  const ctx = canvas.getContext("2d", { alpha: false });
  let paused = false, frame = 0, shift = 0, pausedAt = 0;

  function draw(now) {
    frame = 0;
    if (paused) return;
    if (canvas.width !== innerWidth || canvas.height !== innerHeight) { canvas.width = innerWidth; canvas.height = innerHeight; }
    window.scenery(ctx, canvas.width, canvas.height, (now - shift) / 1000);
    frame = requestAnimationFrame(draw);
  }

  window.chrome?.webview?.addEventListener("message", e => {
    const m = typeof e.data === "string" ? JSON.parse(e.data) : e.data;
    if (m.type === "pause" && !paused) { paused = true; pausedAt = performance.now(); cancelAnimationFrame(frame); }
    else if (m.type === "resume" && paused) { paused = false; shift += performance.now() - pausedAt; frame = requestAnimationFrame(draw); }
  });
  frame = requestAnimationFrame(draw);
})();
