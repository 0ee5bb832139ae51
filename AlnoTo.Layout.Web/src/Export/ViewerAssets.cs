/*
 * Holds the stylesheet and script for an exported HTML viewer that shows pages of class seite
 * inside main, with a sticky toolbar (.leiste) and the side panels of class tafel. The two strings
 * form one contract: the script toggles the classes doppelt, einzeln and mit-vorschau or
 * mit-inhalt and sets aria-pressed, and the stylesheet lays the page out from exactly those. Both
 * also use the same 700px breakpoint, so changing a class name or the breakpoint means changing
 * both strings together.
 */
namespace Export;

/// <summary>
/// Both members are const, so C# copies their text into each caller at compile time, and callers
/// must be rebuilt after the text changes.
/// </summary>
internal static class ViewerAssets
{
    /// <summary>
    /// The fixed top of 53px on .tafel is only a fallback, because the script replaces it with the
    /// toolbar's measured height. The scroll-margin-top of 64px keeps scrolled-to pages and targets
    /// below the sticky toolbar. In two-page mode with titel, the first child sits alone in column
    /// 2; after that, even children are pushed right against the spine from column 1 and odd
    /// children start at it in column 2. So children 2 and 3 form the first spread. Below 700px the
    /// grid turns back to block, so the script's check for grid display treats the layout as single
    /// pages. For print, the toolbar and panels are hidden and each page ends with a page break.
    /// </summary>
    internal const string Stylesheet = """
:root { color-scheme: light; }
* { box-sizing: border-box; }
body { margin: 0; background: #e6e6e6; font: 15px/1.4 system-ui, sans-serif; }
.leiste { position: sticky; top: 0; z-index: 2; display: flex; gap: 8px; align-items: center; justify-content: center;
  padding: 8px; background: rgba(250, 250, 250, .92); border-bottom: 1px solid #ccc; }
.leiste button { min-width: 40px; font-size: 20px; line-height: 1; padding: 4px 10px; cursor: pointer; }
.leiste .umschalter[aria-pressed="true"] { background: #1e6ee6; border-color: #1e6ee6; color: #fff; }
.leiste input { width: 4.5em; font: inherit; text-align: right; }
.tafel { position: fixed; top: 53px; bottom: 0; z-index: 1; overflow-y: auto; background: rgba(250, 250, 250, .96); }
.tafel[hidden] { display: none; }
.vorschau { left: 0; width: 140px; padding: 12px; border-right: 1px solid #ccc; }
.vorschau a { display: block; margin-bottom: 12px; color: inherit; font-size: 12px; text-align: center; text-decoration: none; }
.vorschau svg { display: block; width: 100%; height: auto; background: #fff; box-shadow: 0 1px 4px rgba(0, 0, 0, .3); }
.vorschau a.aktuell svg { outline: 3px solid #1e6ee6; }
.inhalt { right: 0; width: 260px; padding: 12px 16px; border-left: 1px solid #ccc; font-size: 14px; }
.inhalt ol { margin: 0; padding: 0; list-style: none; }
.inhalt ol ol { padding-left: 14px; }
.inhalt a { display: block; padding: 3px 0; color: inherit; text-decoration: none; }
.inhalt a:hover { color: #1e6ee6; }
main { padding: 16px; }
body.mit-vorschau main { margin-left: 140px; }
body.mit-inhalt main { margin-right: 260px; }
.seite { width: 100%; margin: 0 auto 24px; box-shadow: 0 2px 12px rgba(0, 0, 0, .25); background: #fff; scroll-margin-top: 64px; }
.seite svg { display: block; width: 100%; height: auto; }
main.doppelt { display: grid; grid-template-columns: 1fr 1fr; align-items: start; row-gap: 24px; }
main.doppelt .seite { margin: 0; }
main.doppelt.titel .seite:first-child { grid-column: 2; }
main.doppelt.titel .seite:nth-child(even), main.doppelt:not(.titel) .seite:nth-child(odd) { justify-self: end; }
main.doppelt.titel .seite:nth-child(odd), main.doppelt:not(.titel) .seite:nth-child(even) { justify-self: start; }
.papier { fill: #fff; }
.ziel { fill: none; scroll-margin-top: 64px; }
.verweis { fill: transparent; cursor: pointer; }
.verweis:hover { fill: rgba(30, 110, 230, .12); }
@media (max-width: 700px) {
  main.doppelt { display: block; }
  main.doppelt .seite { margin: 0 auto 24px; }
  body.mit-vorschau main, body.mit-inhalt main { margin-left: 0; margin-right: 0; }
  .vorschau { width: 104px; padding: 8px; box-shadow: 2px 0 12px rgba(0, 0, 0, .2); }
  .inhalt { width: 240px; box-shadow: -2px 0 12px rgba(0, 0, 0, .2); }
}
@media print {
  .leiste, .tafel { display: none; }
  main, body.mit-vorschau main, body.mit-inhalt main { padding: 0; margin: 0; }
  main.doppelt { display: block; }
  .seite, main.doppelt .seite { box-shadow: none; margin: 0; break-after: page; }
}

""";

    /// <summary>
    /// Page indices are 0-based, while the field shows index + 1. In two-page mode, paar maps an
    /// index to the first page of its spread. With titel, index 4 gives 4 − (3 % 2) = 3, so indices
    /// 3 and 4 pair; without titel, index 3 gives 3 − 1 = 2. When stepping forward from pair start
    /// 0 under titel, schritt moves 1 page, and otherwise 2. Stepping back moves to the pair
    /// containing anfang − 1. Saved toggle states are read from localStorage when the page loads.
    /// If storage throws, lies returns null and the markup's initial state stays. After a toggle,
    /// zeige(aktuell, false) jumps without animation so the current page stays in view once the
    /// layout changes. The IntersectionObserver keeps a set of indices for pages at least half
    /// visible. melde reports the lowest index, or the highest when within 2px of the document end,
    /// and it also runs on scrollend. Key presses are ignored while focus is in the page field, so
    /// typing there does not flip pages.
    /// </summary>
    internal const string Script = """
(() => {
  const seiten = [...document.querySelectorAll('.seite')];
  const haupt = document.querySelector('main');
  const leiste = document.querySelector('.leiste');
  const feld = leiste.querySelector('input');
  const vorschau = document.querySelector('.vorschau');
  const bilder = vorschau ? [...vorschau.querySelectorAll('a')] : [];
  const titel = haupt.classList.contains('titel');
  let aktuell = 0;
  const lies = k => { try { return localStorage.getItem('wellavik-blaettern-' + k); } catch { return null; } };
  const merke = (k, v) => { try { localStorage.setItem('wellavik-blaettern-' + k, v); } catch { } };
  const doppelt = () => haupt.classList.contains('doppelt') && getComputedStyle(haupt).display === 'grid';
  // Die erste Seite des Paars, zu dem Seite i gehört (mit Titelseite: 1 | 2 3 | 4 5 …, sonst 1 2 | 3 4 …).
  const paar = i => !doppelt() ? i : titel ? (i === 0 ? 0 : i - ((i - 1) % 2)) : i - (i % 2);
  const zeige = (i, sanft = true) => {
    aktuell = Math.max(0, Math.min(seiten.length - 1, i));
    seiten[paar(aktuell)].scrollIntoView({ behavior: sanft ? 'smooth' : 'auto', block: 'start' });
  };
  const schritt = r => {
    if (!doppelt()) { zeige(aktuell + r); return; }
    const anfang = paar(aktuell);
    zeige(r > 0 ? anfang + (titel && anfang === 0 ? 1 : 2) : paar(Math.max(0, anfang - 1)));
  };
  const schalte = (name, an) => {
    leiste.querySelector(`[data-schalter="${name}"]`)?.setAttribute('aria-pressed', String(an));
    if (name === 'doppelt') { haupt.classList.toggle('doppelt', an); haupt.classList.toggle('einzeln', !an); }
    const tafel = document.querySelector('.tafel.' + name);
    if (tafel) { tafel.hidden = !an; document.body.classList.toggle('mit-' + name, an); }
    if (name === 'vorschau') markiere();
  };
  const markiere = () => {
    bilder.forEach((b, j) => b.classList.toggle('aktuell', j === aktuell));
    const b = bilder[aktuell];
    if (b && !vorschau.hidden) vorschau.scrollTo({ top: b.offsetTop - (vorschau.clientHeight - b.offsetHeight) / 2 });
  };
  const springe = () => {
    const id = decodeURIComponent(location.hash.slice(1));
    const ziel = id && document.getElementById(id);
    if (ziel) ziel.scrollIntoView({ block: ziel.classList.contains('ziel') ? 'center' : 'start' });
  };
  leiste.querySelectorAll('.umschalter').forEach(k => {
    const name = k.dataset.schalter;
    const gemerkt = lies(name);
    if (gemerkt !== null) schalte(name, gemerkt === 'true');
    k.addEventListener('click', () => {
      const an = k.getAttribute('aria-pressed') !== 'true';
      schalte(name, an);
      merke(name, an);
      zeige(aktuell, false);
    });
  });
  document.querySelectorAll('.tafel').forEach(tafel => {
    tafel.style.top = leiste.offsetHeight + 'px';
    // Auf schmalen Bildschirmen liegen Vorschau und Inhalt über der Seite: nach dem Sprung schliessen sie (ohne die Wahl zu merken).
    const name = tafel.classList.contains('vorschau') ? 'vorschau' : 'inhalt';
    tafel.addEventListener('click', e => {
      if (e.target.closest('a') && matchMedia('(max-width: 700px)').matches) schalte(name, false);
    });
  });
  leiste.querySelectorAll('[data-schritt]').forEach(b => b.addEventListener('click', () => schritt(Number(b.dataset.schritt))));
  feld.addEventListener('change', () => zeige(Number(feld.value) - 1));
  document.addEventListener('keydown', e => {
    if (e.target === feld) return;
    if (e.key === 'ArrowRight' || e.key === 'PageDown') { schritt(1); e.preventDefault(); }
    if (e.key === 'ArrowLeft' || e.key === 'PageUp') { schritt(-1); e.preventDefault(); }
    if (e.key === 'Home') { zeige(0); e.preventDefault(); }
    if (e.key === 'End') { zeige(seiten.length - 1); e.preventDefault(); }
  });
  // Die Anzeige nennt die oberste sichtbare Seite (bei Doppelseiten die erste des Paars), nicht die zuletzt gemeldete; am Ende des
  // Dokuments, wo die letzte Seite nicht mehr nach oben rücken kann, die unterste.
  const sichtbar = new Set();
  const melde = () => {
    if (sichtbar.size === 0) return;
    const amEnde = innerHeight + scrollY >= document.documentElement.scrollHeight - 2;
    aktuell = paar(amEnde ? Math.max(...sichtbar) : Math.min(...sichtbar));
    feld.value = aktuell + 1;
    markiere();
  };
  const beobachter = new IntersectionObserver(eintraege => {
    eintraege.forEach(e => e.isIntersecting ? sichtbar.add(seiten.indexOf(e.target)) : sichtbar.delete(seiten.indexOf(e.target)));
    melde();
  }, { threshold: 0.5 });
  seiten.forEach(s => beobachter.observe(s));
  window.addEventListener('scrollend', melde);
  window.addEventListener('hashchange', springe);
  springe();
})();

""";
}
