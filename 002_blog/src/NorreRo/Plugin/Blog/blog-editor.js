/*
 * Blog post editor: the link-import dialog (#pi-dialog, opened by the header button). The
 * button marked data-pi-go posts the url from #pi-url to #pi-config's data-url and fills the
 * editor's fields from the answer. Texts come from #pi-config's data attributes.
 */
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var config = $('pi-config'), status = $('pi-status'), urlInput = $('pi-url');
  if (!config || !urlInput) return;

  function say(text) {
    if (!status) return;
    status.textContent = text;
    status.hidden = !text;
  }

  // The current text of a field or of the content editor ('' when the editor holds nothing).
  function read(el) {
    if (!el) return '';
    if (!el.isContentEditable) return (el.value || '').trim();
    return (el.textContent.trim() || el.querySelector('img')) ? el.innerHTML.trim() : '';
  }

  function write(el, value) {
    if (!el || value == null || value === '') return;
    if (el.isContentEditable) el.innerHTML = value; else el.value = value;
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
  }

  function fill(a) {
    var editor = $('post-content-editor');
    var fields = [
      [$('post-title'), a.title],
      [$('post-excerpt'), a.excerpt],
      [editor, a.html],
      [$('post-sourceurl'), a.sourceUrl],
      [$('post-sourcename'), a.sourceName],
      [$('post-titleimage'), (a.images || [])[0]]
    ];
    // Typed text: a field that holds something other than what the import would write.
    var typed = fields.filter(function (f) {
      var now = read(f[0]);
      return f[1] && now && now !== String(f[1]).trim();
    });
    var replace = !typed.length || window.confirm(config.dataset.overwrite || '');
    fields.forEach(function (f) {
      if (replace || typed.indexOf(f) < 0) write(f[0], f[1]);
    });
    write($('post-date'), a.date);
  }

  var busy = false;
  document.addEventListener('click', function (e) {
    var go = e.target.closest('[data-pi-go]');
    if (!go) return;
    e.preventDefault();
    var url = urlInput.value.trim();
    if (busy || !url) { if (!url) urlInput.focus(); return; }
    busy = true;
    go.disabled = true;
    say(config.dataset.busy || '…');
    fetch(config.dataset.url, {
      method: 'POST',
      credentials: 'same-origin',
      headers: { 'Accept': 'application/json' },
      body: new URLSearchParams({ url: url })
    }).then(function (r) { return r.json(); }).then(function (a) {
      if (!a || !a.ok) { say((a && a.error) || config.dataset.failed || ''); return; }
      fill(a);
      say(config.dataset.done || '');
    }).catch(function () {
      say(config.dataset.failed || '');
    }).then(function () {
      busy = false;
      go.disabled = false;
    });
  });
})();
