// The functions the Blazor components call through IJSRuntime.

// Step tabs of Backup and Restore: a click on a tab link shows the pane its href names.
window.InitMain = function () {
    document.addEventListener('click', function (event) {
        var link = event.target.closest('a[data-toggle="tab"]');
        if (!link) return;
        // Captured before Blazor's own link handling, so the fragment link does not navigate.
        event.preventDefault();
        var pane = document.querySelector(link.getAttribute('href'));
        if (!pane) return;
        pane.parentElement.querySelectorAll(':scope > .tab-pane').forEach(function (p) { p.classList.remove('active', 'show'); });
        pane.classList.add('active', 'show');
        link.closest('ul').querySelectorAll('a[data-toggle="tab"]').forEach(function (a) {
            a.classList.remove('active');
            a.setAttribute('aria-selected', 'false');
        });
        link.classList.add('active');
        link.setAttribute('aria-selected', 'true');
    }, true);
};

// AllTransactions: the totals in, out and their sum as labelled bars.
window.initAllTransactionCharts = function (values) {
    var canvas = document.getElementById('myChart');
    if (!canvas) return;
    var context = canvas.getContext('2d');
    var labels = ['In', 'Out', 'Sum'];
    var colors = ['#2ecc71', '#e74c3c', '#3498db'];
    var max = Math.max.apply(null, values.map(Number).concat([0]));
    var width = canvas.width, height = canvas.height, slot = width / values.length, top = 20, bottom = 20;
    context.clearRect(0, 0, width, height);
    context.font = '12px sans-serif';
    context.textAlign = 'center';
    values.forEach(function (value, i) {
        var barHeight = max > 0 ? (height - top - bottom) * Number(value) / max : 0;
        var x = i * slot + slot / 4;
        context.fillStyle = colors[i];
        context.fillRect(x, height - bottom - barHeight, slot / 2, barHeight);
        context.fillStyle = '#ffffff';
        context.fillText(labels[i], x + slot / 4, height - 5);
        context.fillText(String(value), x + slot / 4, height - bottom - barHeight - 5);
    });
};

// Send: focuses the element with that id.
window.setFocus = function (id) {
    var element = document.getElementById(id);
    if (element) element.focus();
};
