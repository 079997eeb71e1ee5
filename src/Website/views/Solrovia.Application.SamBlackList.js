/*
    Solrovia.Application.SamBlackList: the SAM blacklist section. GET SamBlackListPage lists the
    items ({Items:[{SerialNumber, CounterValue}]}); POST replaces the list and answers the new list
    as an array. An empty list is sent as the single item {0, 0}, which the device reads as
    "clear".
*/
Solrovia.Application.SamBlackList = (function (app) {
    "use strict";

    var url = "SamBlackListPage";

    function addRow(serialNumber, counterValue) {
        var row = document.createElement("tr");
        row.innerHTML = '<td><input type="number" min="0" class="samSerial" /></td>' +
                        '<td><input type="number" min="0" class="samCounter" /></td>' +
                        '<td><button type="button">Remove</button></td>';
        row.querySelector(".samSerial").value = serialNumber;
        row.querySelector(".samCounter").value = counterValue;
        row.querySelector("button").onclick = function () { row.parentNode.removeChild(row); };
        app.element("samBlackListItems").appendChild(row);
    }

    function show(items) {
        app.element("samBlackListItems").innerHTML = "";
        (items || []).forEach(function (item) { addRow(item.SerialNumber, item.CounterValue); });
    }

    function load() {
        app.getJson(url, function (status, value) {
            if (status !== 200 || !value) {
                app.message("samBlackListMessage", "Unable to read the blacklist.", true);
                return;
            }
            show(value.Items);
            app.message("samBlackListMessage", "", false);
        });
    }

    function save() {
        var items = [];
        Array.prototype.forEach.call(app.element("samBlackListItems").rows, function (row) {
            items.push({
                SerialNumber: parseInt(row.querySelector(".samSerial").value, 10) || 0,
                CounterValue: parseInt(row.querySelector(".samCounter").value, 10) || 0
            });
        });
        if (items.length === 0) {
            items.push({ SerialNumber: 0, CounterValue: 0 });
        }
        app.postJson(url, { Items: items }, function (status, value) {
            if (status !== 200 || !Array.isArray(value)) {
                app.message("samBlackListMessage", "The blacklist was not saved.", true);
                return;
            }
            show(value);
            app.message("samBlackListMessage", "Saved.", false);
        });
    }

    app.onReady(function () {
        app.element("samBlackListAdd").onclick = function () { addRow(0, 0); };
        app.element("samBlackListSave").onclick = save;
        app.element("samBlackListReload").onclick = load;
        load();
    });

    return { load: load, save: save };
}(Solrovia.Application));
