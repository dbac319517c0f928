/* Client functions that ProjBasePage registers: message boxes, block overlay, time-out and l10n. */
function newAlert(msg) {
    $('<div class="msgbox"></div>').html(msg).dialog({
        modal: true,
        title: document.title,
        buttons: [{ text: 'OK', click: function () { $(this).dialog('close').remove(); } }]
    });
}
function newCommercial(msg, time) {
    var box = $('<div class="commercial ui-state-highlight"></div>').html(msg).appendTo('body');
    setTimeout(function () { box.fadeOut(function () { box.remove(); }); }, time);
}
function showBlockUI() {
    if ($('#blockUI').length === 0) {
        $('<div id="blockUI" class="ui-widget-overlay ui-front"></div>').appendTo('body');
    }
}
function closeBlockUI() {
    $('#blockUI').remove();
}
function setDefaultTimeOut(ms) {
    clearTimeout(window.defaultTimeOut);
    window.defaultTimeOut = setTimeout(function () { window.location.reload(); }, ms);
}
$.fn.setPage = function () {
    this.find('[l10n]').addBack('[l10n]').each(function () {
        var m = /^\{(\w+)\.(\w+)\}$/.exec($(this).attr('l10n'));
        var table = m && project[m[1].toLowerCase()];
        if (table && table[m[2]] !== undefined) {
            $(this).text(table[m[2]]);
        }
    });
    return this;
};
$(function () {
    $('body').setPage();
});
