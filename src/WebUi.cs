/// <summary>
/// Serves a single-page control panel as one HTML string whose script drives the haptics server
/// over HTTP: /api/state, /api/settings, /api/log, /haptic, /stop and /rediscover. On load it calls
/// refreshState(true), which rebuilds the badges, the backend select, the waveform optgroups and
/// chips, and the per-backend hide toggles, then greys out controls no selected backend supports.
/// It then fills the form from the server defaults, polls the log every 1.2 s and refreshes state
/// every 5 s. A refresh is skipped while the tab is hidden or when the state JSON is unchanged, so
/// an open dropdown is not rebuilt under the user.
/// </summary>
static class WebUi
{
    /// <summary>
    /// Verbatim string, so every double quote in the page is written doubled: content:"""" here is
    /// served as content:"", and an undoubled quote added while editing would end the C# literal.
    /// The slider's 0–100 is sent as 0–1, e.g. 40 becomes intensity=0.4. Hidden waveforms are
    /// per-backend keys: hideKey('WinRT','step tap') gives 'winrt:STEP_TAP'. In Auto mode,
    /// capabilities are OR-ed over ready backends, so a field stays enabled if any one of them
    /// honors it. The sweep plays i/steps for i from 1, so steps=4 sends 0.25, 0.5, 0.75 and 1. The
    /// log view keeps at most 800 lines.
    /// </summary>
    public const string Html = @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>MX Haptics</title>
<style>
  :root{
    --bg:#0f1115; --panel:#171a21; --panel2:#1e222b; --line:#2a2f3a;
    --fg:#e6e9ef; --muted:#98a2b3; --accent:#6ea8fe; --accent2:#4c7dff;
    --ok:#3ddc97; --off:#5b6472; --warn:#ffb454; --err:#ff6b6b;
    --radius:12px;
  }
  *{box-sizing:border-box}
  body{margin:0;background:var(--bg);color:var(--fg);
    font:14px/1.5 -apple-system,BlinkMacSystemFont,""Segoe UI"",Roboto,Helvetica,Arial,sans-serif}
  header{display:flex;align-items:center;gap:14px;padding:14px 20px;
    border-bottom:1px solid var(--line);background:var(--panel);position:sticky;top:0;z-index:5}
  header h1{font-size:16px;margin:0;font-weight:650;letter-spacing:.2px}
  .sub{color:var(--muted);font-size:12px}
  .spacer{flex:1}
  .badges{display:flex;gap:8px;flex-wrap:wrap}
  .badge{display:inline-flex;align-items:center;gap:6px;padding:4px 9px;border:1px solid var(--line);
    border-radius:999px;background:var(--panel2);font-size:12px}
  .dot{width:8px;height:8px;border-radius:50%;background:var(--off)}
  .dot.on{background:var(--ok);box-shadow:0 0 8px var(--ok)}
  main{max-width:1080px;margin:0 auto;padding:20px;display:grid;
    grid-template-columns:1.3fr 1fr;gap:18px}
  @media(max-width:820px){main{grid-template-columns:1fr}}
  .card{background:var(--panel);border:1px solid var(--line);border-radius:var(--radius);padding:18px}
  .card h2{margin:0 0 14px;font-size:13px;text-transform:uppercase;letter-spacing:.6px;color:var(--muted)}
  label{display:block;font-size:12px;color:var(--muted);margin:12px 0 5px}
  select,input[type=number],input[type=text]{width:100%;padding:9px 10px;background:var(--panel2);
    color:var(--fg);border:1px solid var(--line);border-radius:9px;font-size:14px}
  .row{display:flex;gap:12px}.row>div{flex:1}
  input[type=range]{width:100%;accent-color:var(--accent)}
  .rngrow{display:flex;align-items:center;gap:10px}
  .rngrow output{min-width:44px;text-align:right;color:var(--fg);font-variant-numeric:tabular-nums}
  button{cursor:pointer;border:1px solid var(--line);background:var(--panel2);color:var(--fg);
    border-radius:9px;padding:9px 14px;font-size:14px;transition:.12s}
  button:hover{border-color:var(--accent)}
  button.primary{background:var(--accent2);border-color:var(--accent2);color:#fff;font-weight:600;
    width:100%;padding:12px;margin-top:16px;font-size:15px}
  button.primary:hover{filter:brightness(1.08)}
  .chips{display:flex;flex-wrap:wrap;gap:7px;margin-top:10px}
  .chipgrp{margin-top:10px}
  .chipgrp .glbl{font-size:11px;color:var(--muted);text-transform:uppercase;letter-spacing:.5px;
    margin:4px 0 6px;display:flex;align-items:center;gap:6px}
  .chipgrp .glbl:after{content:"""";flex:1;height:1px;background:var(--line)}
  .chipgrp .chips{margin-top:0}
  .chip{padding:5px 10px;border-radius:999px;font-size:12px;background:var(--panel2);
    border:1px solid var(--line)}
  .chip:hover{border-color:var(--accent);color:var(--accent)}
  .chip.off{opacity:.4;text-decoration:line-through}
  .chip.off:hover{opacity:.7}
  input:disabled{opacity:.35;cursor:not-allowed}
  label.dim,.rngrow.dim{opacity:.35}
  .result{margin-top:12px;padding:10px;border-radius:9px;background:var(--panel2);
    border:1px solid var(--line);font-family:ui-monospace,SFMono-Regular,Menlo,monospace;
    font-size:12px;white-space:pre-wrap;word-break:break-word;min-height:20px;color:var(--muted)}
  .result.ok{color:var(--ok);border-color:#20452f}
  .result.err{color:var(--err);border-color:#4a2626}
  .toggle{display:flex;align-items:center;gap:10px;margin:6px 0}
  .switch{position:relative;width:42px;height:24px;flex:none}
  .switch input{opacity:0;width:0;height:0}
  .slider{position:absolute;inset:0;background:var(--off);border-radius:999px;transition:.15s}
  .slider:before{content:"""";position:absolute;width:18px;height:18px;left:3px;top:3px;background:#fff;
    border-radius:50%;transition:.15s}
  .switch input:checked+.slider{background:var(--accent2)}
  .switch input:checked+.slider:before{transform:translateX(18px)}
  .hint{font-size:11px;color:var(--muted);margin-top:4px}
  .logwrap{grid-column:1/-1}
  .logbar{display:flex;align-items:center;gap:10px;margin-bottom:10px}
  #log{height:280px;overflow:auto;background:#0b0d11;border:1px solid var(--line);border-radius:9px;
    padding:10px;font-family:ui-monospace,SFMono-Regular,Menlo,monospace;font-size:11.5px;line-height:1.55}
  #log .l{white-space:pre-wrap;word-break:break-word}
  #log .WARN{color:var(--warn)} #log .ERR{color:var(--err)} #log .INFO{color:#aeb6c2}
  .mini{font-size:12px;color:var(--muted)}
  a{color:var(--accent)}
</style>
</head>
<body>
<header>
  <h1>MX Haptics <span class=""sub"" id=""sub""></span></h1>
  <div class=""spacer""></div>
  <div class=""badges"" id=""badges""></div>
</header>

<main>
  <section class=""card"">
    <h2>Play</h2>
    <label>Backend</label>
    <select id=""backend""></select>
    <label>Waveform</label>
    <select id=""wave""></select>
    <div id=""chips""></div>

    <label>Intensity <span class=""mini"" id=""intv""></span></label>
    <div class=""rngrow"">
      <input type=""range"" id=""intensity"" min=""0"" max=""100"" step=""1"">
      <output id=""intout""></output>
    </div>
    <div class=""hint"" id=""inthint""></div>

    <div class=""row"">
      <div><label id=""countlbl"">Count</label><input type=""number"" id=""count"" min=""1"" value=""1""></div>
      <div><label id=""pauselbl"">Pause (ms)</label><input type=""number"" id=""pause"" min=""0"" value=""0""></div>
      <div><label id=""durationlbl"">Duration (ms)</label><input type=""number"" id=""duration"" min=""0"" value=""0"" title=""0 = play the waveform's natural length""></div>
    </div>
    <div class=""hint"" id=""capshint""></div>

    <div style=""display:flex;gap:10px;align-items:stretch"">
      <button class=""primary"" id=""play"" style=""flex:1"">▶ Play</button>
      <button id=""stopdev"" title=""Halt ongoing playback on the device (spec Stop / WinRT StopFeedback)"" style=""margin-top:16px"">■ Stop</button>
    </div>
    <div class=""result"" id=""result"">Ready.</div>
  </section>

  <section class=""card"">
    <h2>Settings &amp; devices</h2>
    <div class=""toggle"">
      <label class=""switch"" style=""margin:0""><input type=""checkbox"" id=""multi""><span class=""slider""></span></label>
      <div>Multi-device mode <span class=""mini"">(experimental)</span>
        <div class=""hint"">Off: play only the first device. On: fire every discovered haptic device at once.</div>
      </div>
    </div>

    <label>Defaults for new plays</label>
    <div class=""row"">
      <div><label class=""mini"">Intensity %</label><input type=""number"" id=""dInt"" min=""0"" max=""100""></div>
      <div><label class=""mini"">Count</label><input type=""number"" id=""dCount"" min=""1""></div>
      <div><label class=""mini"">Pause</label><input type=""number"" id=""dPause"" min=""0""></div>
    </div>
    <button id=""saveDefaults"" style=""margin-top:12px;width:100%"">Save defaults</button>

    <div style=""margin-top:16px;display:flex;gap:10px"">
      <button id=""rediscover"" style=""flex:1"">↻ Rediscover devices</button>
      <button id=""resetdefaults"" title=""Restore multi-device, defaults, prefer and hidden waveforms to their built-in values"">↺ Reset to defaults</button>
    </div>
    <div class=""result"" id=""devinfo"" style=""margin-top:12px""></div>

    <label style=""margin-top:16px"">Visible waveforms <span class=""mini"">(per backend — click to hide / show; hidden ones are blocked for that backend)</span></label>
    <div id=""hidewaves""></div>

    <div class=""hint"" id=""preferhint"" style=""margin-top:10px""></div>
  </section>

  <section class=""card logwrap"">
    <h2>Debug / test</h2>
    <div class=""row"" style=""align-items:flex-end;flex-wrap:wrap"">
      <div style=""max-width:130px""><label>Step gap (ms)</label><input type=""number"" id=""tgap"" min=""50"" value=""500""></div>
      <div style=""max-width:130px""><label>Sweep steps</label><input type=""number"" id=""tsteps"" min=""2"" max=""20"" value=""10""></div>
      <div style=""display:flex;gap:10px;flex:none"">
        <button id=""testall"">▶ Test all waveforms</button>
        <button id=""sweep"">▶ Intensity sweep</button>
        <button id=""stoptest"" disabled>■ Stop</button>
      </div>
    </div>
    <div class=""hint"">Test-all plays every waveform of the selected source in turn. Sweep ramps the selected waveform 0→100% intensity. Both use the current backend selection.</div>
    <div class=""result"" id=""testout"" style=""margin-top:12px"">Idle.</div>
  </section>

  <section class=""card logwrap"">
    <h2>Log</h2>
    <div class=""logbar"">
      <button id=""pauselog"">⏸ Pause</button>
      <button id=""clearlog"">Clear</button>
      <span class=""mini"" id=""logstat""></span>
      <div class=""spacer"" style=""flex:1""></div>
      <span class=""mini"">file: <span id=""logfile""></span></span>
    </div>
    <div id=""log""></div>
  </section>
</main>

<script>
const $ = s => document.querySelector(s);
let state = null, sinceSeq = -1, logPaused = false, autoscroll = true;
let hiddenSet = new Set();   // per-backend keys: ""backend:NAME""
const normWave = s => s.trim().replaceAll(' ','_').toUpperCase();
const hideKey = (backend,name) => backend.toLowerCase()+':'+normWave(name);
const visible = g => g.waves.filter(w => !hiddenSet.has(hideKey(g.name,w.name)));

async function getJSON(u){ const r = await fetch(u); return r.json(); }
async function getText(u){ const r = await fetch(u); return {ok:r.ok, text:await r.text()}; }

function waveSource(){
  const b = $('#backend').value;
  if(!state) return [];
  if(b === 'auto'){
    // union of ready backends, keep backend grouping
    return state.backends.filter(x=>x.ready);
  }
  return state.backends.filter(x=>x.name===b);
}

function fillWaves(){
  const groups = waveSource();
  const sel = $('#wave'); const prev = sel.value; sel.innerHTML='';
  const chips = $('#chips'); chips.innerHTML='';
  let first=null;
  for(const g of groups){
    const ws = visible(g);
    if(!ws.length) continue;
    const og = document.createElement('optgroup'); og.label = g.name+(g.ready?'':' (offline)');
    for(const w of ws){
      const o=document.createElement('option'); o.value=w.name; o.textContent=w.name;
      og.appendChild(o); if(first===null) first=w.name;
    }
    sel.appendChild(og);
    // One chip group per backend, with a labelled divider (matters in Auto mode,
    // where several backends' waveforms would otherwise blur together).
    const grp=document.createElement('div'); grp.className='chipgrp';
    if(groups.length>1){
      const lbl=document.createElement('div'); lbl.className='glbl'; lbl.textContent=g.name;
      grp.appendChild(lbl);
    }
    const row=document.createElement('div'); row.className='chips';
    for(const w of ws){
      const c=document.createElement('span'); c.className='chip'; c.textContent=w.name;
      c.title='Play via '+g.name;
      // A chip belongs to a backend group — clicking it plays via THAT backend,
      // never auto-routing (so winrt-group chips really go through winrt).
      c.onclick=()=>{ sel.value=w.name; play(w.name, g.name); }; row.appendChild(c);
    }
    grp.appendChild(row); chips.appendChild(grp);
  }
  const savedW = localStorage.getItem('wave');
  const wantW = prev || savedW || first;
  if(wantW && [...sel.options].some(o=>o.value===wantW)) sel.value=wantW; else if(first) sel.value=first;
}

function fillBackends(){
  const sel=$('#backend'); const prev=sel.value; sel.innerHTML='';
  const auto=document.createElement('option'); auto.value='auto'; auto.textContent='Auto (route by waveform)';
  sel.appendChild(auto);
  for(const b of state.backends){
    const o=document.createElement('option'); o.value=b.name;
    o.textContent=`${b.name}${b.ready?'':' — offline'}${b.deviceCount>1?` (${b.deviceCount} devices)`:''}`;
    sel.appendChild(o);
  }
  // Restore last-used backend (fall back to Auto if it's currently offline).
  const saved = localStorage.getItem('backend');
  let want = prev || saved || 'auto';
  if(!prev && want!=='auto'){ const bk=state.backends.find(x=>x.name===want); if(bk && !bk.ready) want='auto'; }
  if([...sel.options].some(o=>o.value===want)) sel.value=want;
}

function renderBadges(){
  const el=$('#badges'); el.innerHTML='';
  for(const b of state.backends){
    const d=document.createElement('span'); d.className='badge';
    d.innerHTML=`<span class=""dot ${b.ready?'on':''}""></span>${b.name}`+
      (b.deviceCount?` <span class=""mini"">×${b.deviceCount}</span>`:'');
    el.appendChild(d);
  }
}

function applyIntensityHint(){
  const b=$('#backend').value;
  const persistent = b==='hidpp' || b==='mac-ble';
  $('#inthint').textContent = persistent
    ? 'This backend stores intensity as a persistent device level (it sticks until changed).'
    : (b==='auto' ? 'hidpp/mac-ble store intensity persistently; hidspec/winrt apply it per play.'
                  : 'Applied per play.');
}

// Effective capabilities for the current backend selection.
// Auto = union of ready backends (a control stays enabled if ANY ready backend honors it).
function currentCaps(){
  const b=$('#backend').value;
  const list = b==='auto' ? state.backends.filter(x=>x.ready) : state.backends.filter(x=>x.name===b);
  const caps={intensity:false,duration:false,count:false,pause:false};
  for(const x of list) for(const k of Object.keys(caps)) caps[k] = caps[k] || !!(x.caps && x.caps[k]);
  return caps;
}

// Grey out play controls the selected backend/device doesn't honor.
function applyCaps(){
  if(!state) return;
  const c=currentCaps();
  const set=(inputSel,lblSel,on)=>{ const i=$(inputSel); i.disabled=!on;
    const l=$(lblSel); if(l) l.classList.toggle('dim',!on); };
  set('#count','#countlbl',c.count);
  set('#pause','#pauselbl',c.pause);
  set('#duration','#durationlbl',c.duration);
  $('#intensity').disabled=!c.intensity;
  document.querySelector('.rngrow').classList.toggle('dim',!c.intensity);
  const off=Object.entries(c).filter(([k,v])=>!v).map(([k])=>k);
  $('#capshint').textContent = off.length
    ? `Not supported by this selection (greyed out): ${off.join(', ')}.`
    : 'All parameters supported by this selection.';
}

const capsStr = x => x.caps ? ['intensity','duration','count','pause'].filter(k=>x.caps[k]).join('/')||'none' : '?';

function renderHideToggles(){
  const box=$('#hidewaves'); box.innerHTML='';
  // One group per backend, mirroring the Play chip grouping. Hiding is scoped
  // PER BACKEND: e.g. Step can be hidden on winrt while staying visible on hidspec.
  for(const b of state.backends){
    const seen=new Map();   // normalized -> display name (dedupe within backend)
    for(const w of b.waves){ const k=normWave(w.name); if(!seen.has(k)) seen.set(k, w.name); }
    if(!seen.size) continue;
    const grp=document.createElement('div'); grp.className='chipgrp';
    const lbl=document.createElement('div'); lbl.className='glbl'; lbl.textContent=b.name+(b.ready?'':' (offline)');
    grp.appendChild(lbl);
    const row=document.createElement('div'); row.className='chips';
    for(const [k,disp] of seen){
      const on = !hiddenSet.has(hideKey(b.name,disp));   // on = visible on THIS backend
      const c=document.createElement('span'); c.className='chip'+(on?'':' off'); c.textContent=disp;
      c.title = (on ? 'Visible on ' : 'Hidden on ')+b.name+' — click to toggle';
      const spec=b.name+':'+disp;
      c.onclick=async()=>{ const p=(on?'hide=':'unhide=')+encodeURIComponent(spec);
        await getJSON('/api/settings?'+p); await refreshState(); };
      row.appendChild(c);
    }
    grp.appendChild(row); box.appendChild(grp);
  }
}

let lastStateJson='';
async function refreshState(force=false){
  if(document.hidden && !force) return;          // don't churn in background tabs
  const s = await getJSON('/api/state');
  const j = JSON.stringify(s);
  if(!force && j===lastStateJson) return;        // nothing changed → don't rebuild the
  lastStateJson=j; state=s;                      // selects (would close an open dropdown)
  hiddenSet = new Set(state.hidden || []);
  $('#sub').textContent = `· port ${state.port} · ${state.os}`;
  $('#logfile').textContent = state.logFile || '';
  $('#preferhint').textContent = `Auto-routing prefers ""${state.prefer}"" for names shared by hidspec & winrt. `+
    `Settings persist to ${state.configFile || 'a config file'}.`;
  renderBadges(); fillBackends(); fillWaves(); renderHideToggles();
  $('#multi').checked = state.multiDevice;
  // device info summary incl. per-backend parameter capabilities
  $('#devinfo').textContent = state.backends.map(b=>
    `${b.name}: ${b.ready?'ready':'offline'}, ${b.deviceCount} device(s), ${b.waves.length} waveforms\n   supports: ${capsStr(b)}`).join('\n');
  applyIntensityHint(); applyCaps();
}

function loadDefaultsIntoForm(){
  $('#intensity').value = Math.round(state.defaults.intensity*100);
  $('#intout').value = $('#intensity').value+'%';
  $('#count').value = state.defaults.count;
  $('#pause').value = state.defaults.pause;
  $('#dInt').value = Math.round(state.defaults.intensity*100);
  $('#dCount').value = state.defaults.count;
  $('#dPause').value = state.defaults.pause;
}

// backendOverride: set by waveform chips so a chip always plays via its own
// group's backend; the ▶ Play button passes nothing and uses the dropdown.
async function play(waveOverride, backendOverride){
  const wave=waveOverride||$('#wave').value; if(!wave){ return; }
  localStorage.setItem('wave',wave); localStorage.setItem('backend',$('#backend').value);
  const intensity=(+$('#intensity').value)/100;
  const count=+$('#count').value||1;
  const pause=+$('#pause').value||0;
  const duration=$('#duration').disabled?0:(+$('#duration').value||0);
  const b=backendOverride||$('#backend').value;
  let u=`/haptic?wave=${encodeURIComponent(wave)}&intensity=${intensity}&count=${count}&pause=${pause}`;
  if(duration>0) u+=`&duration=${duration}`;
  if(b!=='auto') u+=`&backend=${b}`;
  const res=$('#result'); res.className='result'; res.textContent='Playing…';
  try{ const r=await getText(u); res.className='result '+(r.ok?'ok':'err'); res.textContent=r.text; }
  catch(e){ res.className='result err'; res.textContent=String(e); }
}

async function saveDefaults(){
  const q=new URLSearchParams({
    intensity:((+$('#dInt').value||0)/100),
    count:(+$('#dCount').value||1),
    pause:(+$('#dPause').value||0),
    multiDevice:$('#multi').checked?1:0
  });
  await getJSON('/api/settings?'+q.toString());
  await refreshState(); loadDefaultsIntoForm();
  const res=$('#result'); res.className='result ok'; res.textContent='Settings saved.';
}

async function setMulti(){
  const q=new URLSearchParams({multiDevice:$('#multi').checked?1:0});
  await getJSON('/api/settings?'+q.toString());
}

async function rediscover(){
  const info=$('#devinfo'); info.textContent='Rediscovering…';
  const r=await getText('/rediscover'); info.textContent=r.text;
  setTimeout(refreshState, 300);
}

async function resetDefaults(){
  if(!confirm('Reset multi-device, defaults, prefer and hidden waveforms to their built-in values?')) return;
  await getJSON('/api/settings?reset=1');
  localStorage.removeItem('backend'); localStorage.removeItem('wave');
  await refreshState(); loadDefaultsIntoForm();
  const res=$('#result'); res.className='result ok'; res.textContent='Settings reset to defaults.';
}

async function pollLog(){
  if(!logPaused && !document.hidden){
    try{
      const d=await getJSON('/api/log?since='+sinceSeq);
      sinceSeq=d.next;
      if(d.lines && d.lines.length){
        const log=$('#log'); const atBottom = log.scrollTop+log.clientHeight >= log.scrollHeight-30;
        for(const line of d.lines){
          const lvl=(line.match(/\[(INFO|WARN|ERR)/)||[])[1]||'INFO';
          const div=document.createElement('div'); div.className='l '+lvl.trim(); div.textContent=line;
          log.appendChild(div);
        }
        while(log.childElementCount>800) log.removeChild(log.firstChild);
        if(atBottom) log.scrollTop=log.scrollHeight;
      }
    }catch(e){}
  }
  setTimeout(pollLog, 1200);
}

// ---- debug: test-all-waveforms and intensity sweep (client-side sequencing) ----
let testRunning=false;
const sleep = ms => new Promise(r=>setTimeout(r,ms));
function setTestRunning(v){
  testRunning=v;
  $('#stoptest').disabled=!v; $('#testall').disabled=v; $('#sweep').disabled=v; $('#play').disabled=v;
}
async function playOnce(wave,intensity,backend){
  let u=`/haptic?wave=${encodeURIComponent(wave)}&intensity=${intensity}&count=1&pause=0`;
  if(backend && backend!=='auto') u+=`&backend=${backend}`;
  return getText(u);
}
async function testAll(){
  const groups=waveSource(); const b=$('#backend').value;
  const list=[]; for(const g of groups) for(const w of visible(g)) list.push({name:w.name, backend:(b==='auto'?g.name:b)});
  if(!list.length){ return; }
  setTestRunning(true);
  const gap=+$('#tgap').value||500, inten=(+$('#intensity').value)/100, out=$('#testout');
  for(let i=0;i<list.length && testRunning;i++){
    out.className='result'; out.textContent=`Playing ${i+1}/${list.length}: ${list[i].name}  ·  ${list[i].backend}  ·  ${Math.round(inten*100)}%`;
    try{ await playOnce(list[i].name, inten, list[i].backend); }catch(e){}
    await sleep(gap);
  }
  out.className='result ok'; out.textContent = testRunning? `Done — played ${list.length} waveforms.` : 'Stopped.';
  setTestRunning(false);
}
async function doSweep(){
  const wave=$('#wave').value; if(!wave){ return; }
  const b=$('#backend').value, steps=Math.max(2,+$('#tsteps').value||10), gap=+$('#tgap').value||500, out=$('#testout');
  setTestRunning(true);
  for(let i=1;i<=steps && testRunning;i++){
    const inten=i/steps;
    out.className='result'; out.textContent=`${wave} · intensity ${Math.round(inten*100)}%  (${i}/${steps})`;
    try{ await playOnce(wave, inten, b); }catch(e){}
    await sleep(gap);
  }
  out.className='result ok'; out.textContent = testRunning? `Done — swept ${wave} 0→100%.` : 'Stopped.';
  setTestRunning(false);
}

// wiring
$('#intensity').addEventListener('input',()=>{ $('#intout').value=$('#intensity').value+'%'; });
$('#backend').addEventListener('change',()=>{ localStorage.setItem('backend',$('#backend').value); fillWaves(); applyIntensityHint(); applyCaps(); });
$('#wave').addEventListener('change',()=>{ localStorage.setItem('wave',$('#wave').value); });
$('#testall').addEventListener('click',testAll);
$('#sweep').addEventListener('click',doSweep);
$('#stoptest').addEventListener('click',()=>{ testRunning=false; });
$('#play').addEventListener('click',()=>play());
$('#stopdev').addEventListener('click',async()=>{
  const b=$('#backend').value;
  const r=await getText('/stop'+(b!=='auto'?('?backend='+b):''));
  const res=$('#result'); res.className='result '+(r.ok?'ok':'err'); res.textContent=r.text;
});
$('#saveDefaults').addEventListener('click',saveDefaults);
$('#multi').addEventListener('change',setMulti);
$('#rediscover').addEventListener('click',rediscover);
$('#resetdefaults').addEventListener('click',resetDefaults);
$('#pauselog').addEventListener('click',e=>{ logPaused=!logPaused; e.target.textContent=logPaused?'▶ Resume':'⏸ Pause';
  $('#logstat').textContent=logPaused?'paused':''; });
$('#clearlog').addEventListener('click',()=>{ $('#log').innerHTML=''; });

document.addEventListener('visibilitychange',()=>{ if(!document.hidden) refreshState(); });
(async()=>{ await refreshState(true); loadDefaultsIntoForm(); pollLog(); setInterval(()=>refreshState(), 5000); })();
</script>
</body>
</html>";
}
