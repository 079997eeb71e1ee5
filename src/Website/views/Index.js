/*
    The admin page: status, event log, firmware upload, settings and expansion cards. Each
    section asks its strong view (named by class) for JSON.
*/
(function (app) {
    "use strict";

    // ----- System status (SystemStatusPage)
    function loadStatus() {
        app.getJson("SystemStatusPage", function (status, s) {
            if (status !== 200 || !s) {
                app.message("statusMessage", "Unable to read the status.", true);
                return;
            }
            app.setText("statusConnected", s.SolroviaAppConnStat ? "Yes" : "No");
            app.setText("statusApplicationVersion", s.ApplicationVersion);
            app.setText("statusBootloaderVersion", s.BootloaderVersion);
            app.setText("statusBuildNumber", s.BuildNumber);
            app.setText("statusRunningImage", s.RunningImage);
            app.setText("statusSerialNumber", s.SerialNumber);
            app.setText("statusDeviceAddress", s.DeviceAddress);
            var rs485 = s.StatusRS485[0];
            app.setText("statusRS485", (rs485.Stat ? "Up" : "Down") + ", " + rs485.Speed);
            var links = ["statusTcp", "statusUdp"];
            links.forEach(function (id, i) {
                var ip = s.StatusIP[i];
                app.setText(id, (ip.Stat ? "Up" : "Down") + ", device " + ip.DeviceIP + ", controller " +
                            ip.ControllerIP + (ip.ControllerPort ? ":" + ip.ControllerPort : ""));
            });
            app.setText("statusCardsCount", s.CardsCount);
            app.setText("statusSDCard", s.SDCard);
            app.message("statusMessage", "", false);
        });
    }

    // ----- Event log (GetEventLogPage); pages count from the newest
    var eventLogPage = 0;

    function loadEventLog(direction) {
        var url = "GetEventLogPage?LogType=" + app.element("eventLogType").value +
                  "&FirstLogPosition=" + eventLogPage +
                  "&PageSize=" + (parseInt(app.element("eventLogPageSize").value, 10) || 10) +
                  "&Direction=" + direction;
        app.getJson(url, function (status, page) {
            if (status !== 200 || !page) {
                app.message("eventLogMessage", "Unable to read the log.", true);
                return;
            }
            eventLogPage = page.PageNumber;
            app.setText("eventLogPageNumber", eventLogPage);
            var body = app.element("eventLogEntries");
            body.innerHTML = "";
            page.Events.forEach(function (e) {
                var row = body.insertRow(-1);
                row.insertCell(-1).textContent = e.LogPosition;
                row.insertCell(-1).textContent = app.urlDecode(e.TimeSpan);
                row.insertCell(-1).textContent = app.urlDecode(e.Description);
            });
            app.message("eventLogMessage", page.Events.length === 0 ? "No entries." : "", false);
        });
    }

    // ----- Firmware (FirmwareDownload, FirmwareChangeStatus)
    // A file larger than one chunk goes in chunks, each with Content-Range and an attachment
    // Content-Disposition; a smaller one goes in one request without them.
    var chunkSize = 512 * 1024;

    function uploadFirmware() {
        var file = app.element("firmwareFile").files[0];
        if (!file) {
            app.setText("firmwareStatus", "Choose a file first.");
            return;
        }
        var name = encodeURIComponent(file.name);
        var chunked = file.size > chunkSize;

        function send(start) {
            var end = chunked ? Math.min(start + chunkSize, file.size) : file.size;
            var form = new FormData();
            form.append("files[]", file.slice(start, end), name);
            var headers = null;
            if (chunked) {
                headers = {
                    "Content-Disposition": 'attachment; filename="' + name + '"',
                    "Content-Range": "bytes " + start + "-" + (end - 1) + "/" + file.size
                };
            }
            app.request("POST", "FirmwareDownload", form, headers, function (status, value) {
                if (status !== 200 || !value) {
                    app.setText("firmwareStatus", "The upload failed.");
                    return;
                }
                app.setText("firmwareProgress", value[0].size + " of " + file.size + " bytes");
                if (end < file.size) {
                    send(end);
                } else {
                    app.setText("firmwareStatus", "Uploaded; the device updates and restarts.");
                }
            });
        }
        send(0);
    }

    function pollFirmwareStatus() {
        app.getJson("FirmwareChangeStatus", function (status, text) {
            if (status === 200 && text) {
                app.setText("firmwareStatus", text);
            }
        });
    }

    // ----- Settings (SystemSettingsPage)
    function settingsInputs() {
        return Array.prototype.filter.call(app.element("settingsForm").elements, function (e) { return e.name; });
    }

    function loadSettings() {
        app.getJson("SystemSettingsPage", function (status, settings) {
            if (status !== 200 || !settings) {
                app.message("settingsMessage", "Unable to read the settings.", true);
                return;
            }
            settingsInputs().forEach(function (input) {
                var value = settings[input.name];
                if (input.type === "checkbox") {
                    input.checked = !!value;
                } else {
                    input.value = (value === null || value === undefined) ? "" : value;
                }
            });
            app.message("settingsMessage", "", false);
        });
    }

    function saveSettings() {
        var settings = {};
        settingsInputs().forEach(function (input) {
            if (input.type === "checkbox") {
                settings[input.name] = input.checked;
            } else if (input.getAttribute("data-type") === "int") {
                settings[input.name] = parseInt(input.value, 10) || 0;
            } else {
                settings[input.name] = input.value;
            }
        });
        app.postJson("SystemSettingsPage", settings, function (status, result) {
            if (status !== 200 || !result) {
                app.message("settingsMessage", "The settings were refused.", true);
                return;
            }
            // Status: 0 saved, 55 saved and the web server stops, 999 error.
            app.message("settingsMessage", result.Status === 55 ? "Saved; the web server stops." : result.Message, result.Status === 999);
            if (result.Status === 0 && result.RedirectRefresh) {
                var target = result.GoToProtocol.toLowerCase() + "://" + result.GoToIPAddress + ":" + result.GoToPort + "/";
                setTimeout(function () { window.location.href = target; }, 5000);
            }
        });
    }

    // ----- Expansion cards (ExpansionPage)
    function loadExpansion() {
        app.getJson("ExpansionPage", function (status, expansion) {
            if (status !== 200 || !expansion) {
                app.message("expansionMessage", "Unable to read the expansion cards.", true);
                return;
            }
            var body = app.element("expansionCards");
            body.innerHTML = "";
            expansion.Card.forEach(function (card, i) {
                var row = body.insertRow(-1);
                [i + 1, card.CurrentType, card.CurrentVersion, card.CurrentStatus, card.ConfiguredType].forEach(function (text) {
                    row.insertCell(-1).textContent = text;
                });
            });
            app.message("expansionMessage", "", false);
        });
    }

    app.onReady(function () {
        app.element("statusRefresh").onclick = loadStatus;
        app.element("eventLogType").onchange = function () { eventLogPage = 0; loadEventLog(0); };
        app.element("eventLogNewer").onclick = function () { loadEventLog(-1); };
        app.element("eventLogOlder").onclick = function () { loadEventLog(1); };
        app.element("firmwareUpload").onclick = uploadFirmware;
        app.element("settingsSave").onclick = saveSettings;
        app.element("settingsReload").onclick = loadSettings;
        app.element("expansionRefresh").onclick = loadExpansion;

        loadStatus();
        loadEventLog(0);
        loadSettings();
        loadExpansion();
        setInterval(pollFirmwareStatus, 3000);
    });
}(Solrovia.Application));
