/*
 * AI proposal for a text field. A button marked data-ai-seo names everything: the endpoint
 * (data-ai-url), the field to write (data-target), where content and title come from
 * (data-content-from, data-title-from) and the dialog heading (data-title). The shared dialog
 * #ai-seo-dialog proposes, shows before and after, and applies on request.
 */
(function () {
  'use strict';
  var $ = function (id) { return document.getElementById(id); };
  var dialog = $('ai-seo-dialog');
  if (!dialog) return;
  var status = $('ai-seo-status'), diff = $('ai-seo-diff'), apply = $('ai-seo-apply'),
    propose = $('ai-seo-propose'), instruction = $('ai-seo-instruction'), heading = $('ai-seo-title');
  var current = null, proposal = null;

  // Field value, or the HTML of a rich text editor.
  function read(id) {
    var el = id && $(id);
    if (!el) return '';
    return el.isContentEditable ? el.innerHTML : (el.value || '');
  }

  function reset() {
    proposal = null;
    apply.disabled = true;
    status.textContent = '';
    diff.textContent = '';
  }

  function block(label, text, cls) {
    var box = document.createElement('div');
    box.className = 'ai-diff__' + cls;
    var head = document.createElement('strong');
    head.textContent = label;
    var body = document.createElement('p');
    body.textContent = text;
    box.append(head, body);
    return box;
  }

  document.addEventListener('click', function (e) {
    var btn = e.target.closest('[data-ai-seo]');
    if (!btn) return;
    e.preventDefault();
    current = btn;
    reset();
    if (heading && btn.dataset.title) heading.textContent = btn.dataset.title;
    if (dialog.showModal) { if (!dialog.open) dialog.showModal(); } else dialog.setAttribute('open', '');
  });

  propose.addEventListener('click', function () {
    if (!current) return;
    var d = current.dataset;
    reset();
    propose.disabled = true;
    status.textContent = dialog.dataset.lblWorking || '…';
    fetch(d.aiUrl, {
      method: 'POST',
      credentials: 'same-origin',
      headers: { 'Accept': 'application/json' },
      body: new URLSearchParams({
        content: read(d.contentFrom), title: read(d.titleFrom), instruction: instruction ? instruction.value : ''
      })
    }).then(function (r) { return r.json(); }).then(function (a) {
      if (!a || !a.ok) { status.textContent = (a && a.error) || ''; return; }
      proposal = a.proposed;
      status.textContent = '';
      diff.append(block(dialog.dataset.lblBefore || '', read(d.target), 'before'),
        block(dialog.dataset.lblAfter || '', proposal, 'after'));
      apply.disabled = false;
    }).catch(function (err) {
      status.textContent = String(err && err.message || err);
    }).then(function () {
      propose.disabled = false;
    });
  });

  apply.addEventListener('click', function () {
    var target = current && $(current.dataset.target);
    if (target && proposal != null) {
      if (target.isContentEditable) target.innerHTML = proposal; else target.value = proposal;
      target.dispatchEvent(new Event('input', { bubbles: true }));
      target.dispatchEvent(new Event('change', { bubbles: true }));
    }
    dialog.close();
  });

  $('ai-seo-cancel').addEventListener('click', function () { dialog.close(); });
})();
