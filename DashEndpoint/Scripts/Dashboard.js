// The dashboard's client side: widget data from Dashboard.asmx (HTTP POST, XML answers), moving
// widgets between columns, and the widget library's Add and Remove buttons.
var dash = {
    call: function (method, params, done) {
        var xhr = new XMLHttpRequest();
        xhr.open("POST", "Dashboard.asmx/" + method);
        xhr.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        xhr.onload = function () { if (done) done(xhr.responseXML); };
        xhr.send(Object.keys(params).map(function (k) { return k + "=" + encodeURIComponent(params[k]); }).join("&"));
    },
    items: function (xml) {
        return Array.prototype.map.call(xml.getElementsByTagName("Item"), function (item) {
            var field = item.getElementsByTagName("Field")[0];
            return { value: +item.getElementsByTagName("Value")[0].textContent, field: field ? field.textContent : "" };
        });
    },
    bars: function (items) {
        var total = items.reduce(function (s, i) { return s + i.value; }, 0) || 1;
        return items.map(function (i) {
            return '<div class="bar" style="width:' + Math.round(100 * i.value / total) + '%">' + i.field + ': ' + i.value + '</div>';
        }).join("");
    },
    // Fetches and shows one template widget's data, as its data-kind says.
    draw: function (body) {
        var d = body.dataset, p = { Provider: "Census", ProjectName: d.project, QueryID: d.query || 0 };
        var show = function (html) { return function (xml) { body.innerHTML = html(dash.items(xml)); }; };
        if (d.kind == "total")
            dash.call("GetCount", p, show(function (items) { return '<div class="total">' + (items.length ? items[0].value : "") + '</div>'; }));
        if (d.kind == "bar") {
            p.GroupByFieldID = d.field || 0;
            dash.call("GetCountGroupBy", p, show(dash.bars));
        }
        if (d.kind == "pie") {
            p.GroupByFieldID = d.field || 0; p.TopRecordsLimit = 5; p.ShowOtherColumn = true;
            dash.call("GetCountGroupByTop", p, show(dash.bars));
        }
        if (d.kind == "gauge")
            dash.call("GetPercentage", { Provider: "Census", TotalProjectName: d.project, TotalQueryID: d.secondaryQuery || 0,
                SubsetProjectName: d.project, SubsetQueryID: d.query || 0 },
                show(function (items) { return '<div class="gauge"><div style="width:' + items[0].value + '%"></div></div>' + items[0].value + '%'; }));
    },
    // Draws the widgets and lets them be dragged between columns; each drop saves the layout.
    enableDragDrop: function () {
        var dragged = null;
        Array.prototype.forEach.call(document.querySelectorAll(".widgetBody"), dash.draw);
        Array.prototype.forEach.call(document.querySelectorAll(".widget"), function (w) {
            w.addEventListener("dragstart", function () { dragged = w; });
        });
        Array.prototype.forEach.call(document.querySelectorAll(".column"), function (c) {
            c.addEventListener("dragover", function (e) { e.preventDefault(); });
            c.addEventListener("drop", function (e) {
                e.preventDefault();
                var target = e.target.closest(".widget");
                c.insertBefore(dragged, target && target != dragged ? target : null);
                dash.saveLocations();
            });
        });
    },
    saveLocations: function () {
        var s = Array.prototype.map.call(document.querySelectorAll(".column"), function (c) {
            return "column" + c.dataset.column + "=" + Array.prototype.map.call(c.querySelectorAll(".widget"),
                function (w) { return w.dataset.widgetId; }).join(",");
        }).join("&");
        dash.call("UpdateWidgetLocations", { SettingsString: s });
    },
    // The library's button of widget n is ControlWidget<n>.
    toggleWidget: function (button) {
        var id = button.id.replace("ControlWidget", ""), add = button.dataset.status == "Add";
        if (button.dataset.status == "Required")
            return;
        dash.call("UpdateWidgets", { AddWidgetIDs: add ? id : "", RemoveWidgetIDs: add ? "" : id }, function () {
            button.dataset.status = button.value = add ? "Remove" : "Add";
            button.className = add ? "libWidgetButtonUninstall" : "libWidgetButtonInstall";
        });
    }
};
