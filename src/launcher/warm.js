// Pre-downloads the game's files into the game origin's Cache Storage. MainForm runs it in a
// hidden view on the game's address, with the plan pasted in, and reads window.__abWarm.
(function () {
    var plan = __PLAN__;
    var st = window.__abWarm = { state: 'downloading', needBytes: 0, doneBytes: 0, needFiles: 0, failed: 0 };

    // The body is read in chunks so doneBytes grows while a large file arrives.
    function fetchOne(cache, f) {
        return fetch(f[0], { cache: 'no-store', credentials: 'same-origin' }).then(function (r) {
            if (!r.ok) throw new Error('status ' + r.status);
            var reader = r.body.getReader();
            var chunks = [];
            function pump() {
                return reader.read().then(function (x) {
                    if (x.done) return;
                    chunks.push(x.value);
                    st.doneBytes += x.value.length;
                    return pump();
                });
            }
            return pump().then(function () {
                var type = r.headers.get('Content-Type');
                return cache.put(f[0], new Response(new Blob(chunks), { headers: type ? { 'Content-Type': type } : {} }));
            });
        }).catch(function () {
            st.failed++;
        });
    }

    caches.open('game-' + plan.build).then(function (cache) {
        return Promise.all(plan.files.map(function (f) {
            return cache.match(f[0]).then(function (hit) { return hit ? null : f; });
        })).then(function (list) {
            var todo = list.filter(function (f) { return f; });
            st.needFiles = todo.length;
            st.needBytes = todo.reduce(function (sum, f) { return sum + f[1]; }, 0);
            return todo.reduce(function (p, f) {
                return p.then(function () { return fetchOne(cache, f); });
            }, Promise.resolve());
        });
    }).then(function () {
        st.state = st.failed ? 'failed' : 'ready';
    }, function () {
        st.state = 'failed';
    });
})();
