// Gemeinsames Skript der Website: der Knopf #thema wechselt zwischen hell und dunkel und merkt
// die Wahl (Cookie und lokaler Speicher), die WebseitenRahmen.ThemaVorab beim nächsten Laden liest.
(function () {
  var knopf = document.getElementById('thema');
  if (!knopf) return;
  knopf.addEventListener('click', function () {
    var wurzel = document.documentElement;
    var jetzt = wurzel.getAttribute('data-theme')
      || (window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches ? 'dunkel' : 'hell');
    var neu = jetzt === 'dunkel' ? 'hell' : 'dunkel';
    wurzel.setAttribute('data-theme', neu);
    document.cookie = 'thema=' + neu + '; path=/; max-age=31536000; SameSite=Lax';
    try { localStorage.setItem('thema', neu); } catch (e) { }
  });
})();
