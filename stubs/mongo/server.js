// Stand-in for the MongoDB server, for tests: no MongoDB server can be installed on the project's machines.
// It speaks the MongoDB wire protocol (OP_MSG, and OP_QUERY/OP_REPLY for the first handshake), authenticates with
// SCRAM-SHA-1 and SCRAM-SHA-256 against the users it holds (createUser), and answers the commands the MongoDB .NET
// driver sends. Data lives in memory, per database and collection. Queries, updates and aggregation pipelines are
// evaluated by the npm package mingo; documents are read and written with the npm package bson.
// Usage: node server.js [port]   (or env MONGO_PORT; default 27017). Listens on 127.0.0.1 only.
// Env MONGO_ADMIN_USER / MONGO_ADMIN_PASSWORD: a user with role root in db "admin", present from the start.
// Env MONGO_LOG=1: log every command to stdout.
'use strict';
const net = require('net');
const crypto = require('crypto');
const BSON = require('bson');
require('mingo/init/system');
const mingo = require('mingo');
const { Int32, Double, Long, ObjectId, BSONRegExp } = BSON;

const PORT = parseInt(process.argv[2] || process.env.MONGO_PORT || '27017', 10);
const VERBOSE = process.env.MONGO_LOG === '1';
const MAX_BSON = 16 * 1024 * 1024;
const MAX_WIRE = 17; // MongoDB 6.0
const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;

// ---------------------------------------------------------------- values
// Stored documents keep their BSON types (Int32, Double, Long objects). For mingo a "plain" copy is made, with
// numbers as JS numbers; results are given their BSON types back from the stored document ("hints").
const bt = (v) => (v !== null && typeof v === 'object' && typeof v._bsontype === 'string') ? v._bsontype : null;
const isDoc = (v) => v !== null && typeof v === 'object' && !Array.isArray(v) && !bt(v) &&
  !(v instanceof Date) && !(v instanceof RegExp) && !Buffer.isBuffer(v) && !ArrayBuffer.isView(v);

function regexFromBson(r) {
  const flags = [...new Set(r.options.split('').filter((c) => 'ims'.includes(c)))].join('');
  const src = r.options.includes('x') ? r.pattern.replace(/\\#/g, '\u0000').replace(/\s+|#[^\n]*/g, '').replace(/\u0000/g, '\\#') : r.pattern;
  return new RegExp(src, flags);
}
function regexToBson(r) {
  return new BSONRegExp(r.source, (r.ignoreCase ? 'i' : '') + (r.multiline ? 'm' : '') + (r.dotAll ? 's' : ''));
}

function plain(v) {
  if (Array.isArray(v)) return v.map(plain);
  switch (bt(v)) {
    case 'Int32': case 'Double': return v.value;
    case 'Long': { const n = v.toNumber(); return Number.isSafeInteger(n) ? n : v; }
    case 'BSONRegExp': return regexFromBson(v);
  }
  if (isDoc(v)) { const o = {}; for (const k of Object.keys(v)) o[k] = plain(v[k]); return o; }
  return v;
}

function numberOf(n, hintType) {
  if (hintType === 'Long' && Number.isInteger(n)) return Long.fromNumber(n);
  if (hintType === 'Double') return new Double(n);
  if (Number.isInteger(n) && n >= -2147483648 && n <= 2147483647) return new Int32(n);
  if (Number.isSafeInteger(n)) return Long.fromNumber(n);
  return new Double(n);
}

// Gives a plain value its BSON types back; hint(path) returns the typed value found at that path elsewhere, if any.
function typed(v, hint, path = []) {
  if (typeof v === 'number') { const h = hint ? hint(path) : undefined; return numberOf(v, bt(h)); }
  if (typeof v === 'bigint') return Long.fromBigInt(v);
  if (v instanceof RegExp) return regexToBson(v);
  if (Array.isArray(v)) return v.map((x, i) => typed(x, hint, path.concat(i)));
  if (isDoc(v)) {
    const o = {};
    for (const k of Object.keys(v)) if (v[k] !== undefined) o[k] = typed(v[k], hint, path.concat(k));
    return o;
  }
  return v;
}

function getPath(doc, path) {
  let cur = doc;
  for (const seg of path) {
    if (cur === null || cur === undefined) return undefined;
    if (isDoc(cur) && Array.isArray(cur.$each)) cur = cur.$each;
    if (Array.isArray(cur)) cur = cur[typeof seg === 'number' ? seg : parseInt(seg, 10)] ?? cur[0];
    else if (typeof seg === 'number') continue; // a pushed value stands for the array element
    else if (isDoc(cur)) cur = cur[seg];
    else return undefined;
  }
  return cur;
}

// Hints for retyping a document produced by an update: the old document first, then the update's operands.
function hintFrom(oldDoc, update) {
  return (path) => {
    const h = oldDoc ? getPath(oldDoc, path) : undefined;
    if (h !== undefined || !update || !isDoc(update)) return h;
    for (const op of Object.keys(update)) {
      const arg = update[op];
      if (!op.startsWith('$') || !isDoc(arg)) continue;
      for (const key of Object.keys(arg)) {
        const segs = key.split('.');
        if (segs.length > path.length) continue;
        if (!segs.every((s, i) => s === String(path[i]) || (s.startsWith('$') && /^\d+$/.test(String(path[i]))))) continue;
        const r = getPath(arg[key], path.slice(segs.length));
        if (r !== undefined) return r;
      }
    }
    return undefined;
  };
}

const toWire = (v) => typed(v, null);
const keyOf = (v) => JSON.stringify(v === undefined ? null : v, (k, x) => {
  const t = bt(x);
  if (t === 'ObjectId') return { $oid: x.toHexString() };
  if (t) return { ['$' + t]: x.toString() };
  return x;
});
const cloneTyped = (d) => BSON.deserialize(BSON.serialize(d), DESER);
const DESER = { promoteValues: false, bsonRegExp: true };

// ---------------------------------------------------------------- errors
class CmdError extends Error {
  constructor(code, codeName, msg) { super(msg); this.code = code; this.codeName = codeName; }
}
const fail = (code, codeName, msg) => { throw new CmdError(code, codeName, msg); };

// ---------------------------------------------------------------- storage
const dbs = new Map(); // name -> Map(collection name -> {docs: [], indexes: [], uuid})
const users = new Map(); // "db.user" -> {user, db, roles, creds: {SHA1: {...}, SHA256: {...}}}
const cursors = new Map(); // id string -> {ns, docs, pos}
let nextCursor = 1000;

function getColl(db, name, create) {
  let d = dbs.get(db);
  if (!d) { if (!create) return null; d = new Map(); dbs.set(db, d); }
  let c = d.get(name);
  if (!c && create) {
    c = { ns: `${db}.${name}`, docs: [], indexes: [{ v: new Int32(2), key: { _id: new Int32(1) }, name: '_id_' }], uuid: new BSON.UUID() };
    d.set(name, c);
  }
  return c || null;
}

function resolver(db) {
  return (name) => { const c = getColl(db, name, false); return c ? c.docs.map(plain) : []; };
}
const mingoOpts = (db) => ({ collectionResolver: resolver(db), useStrictMode: true });

function checkUnique(coll, doc, skip) {
  const p = plain(doc);
  for (const ix of coll.indexes) {
    const fields = Object.keys(ix.key);
    if (!(ix.name === '_id_' || ix.unique === true)) continue;
    const key = (d) => keyOf(fields.map((f) => getPlainPath(d, f)));
    const mine = key(p);
    for (const other of coll.docs) {
      if (other === skip) continue;
      if (key(plain(other)) === mine) {
        const shown = fields.map((f) => `${f}: ${keyOf(getPlainPath(p, f))}`).join(', ');
        fail(11000, 'DuplicateKey', `E11000 duplicate key error collection: ${coll.ns} index: ${ix.name} dup key: { ${shown} }`);
      }
    }
  }
}
function getPlainPath(d, f) {
  let cur = d;
  for (const s of f.split('.')) { if (cur === null || cur === undefined || typeof cur !== 'object') return null; cur = cur[s]; }
  return cur === undefined ? null : cur;
}

function withId(doc) {
  if (doc._id !== undefined) return doc;
  return { _id: new ObjectId(), ...doc };
}

// ---------------------------------------------------------------- queries and updates
function query(filter) { return new mingo.Query(plain(filter || {}), { useStrictMode: true }); }

// matching documents, in stored (typed) form, after sort/skip/limit
function select(coll, filter, sort, skip, limit) {
  if (!coll) return [];
  const plains = coll.docs.map(plain);
  const byPlain = new Map(plains.map((p, i) => [p, coll.docs[i]]));
  let cur = query(filter).find(plains);
  if (sort && Object.keys(sort).length) cur = cur.sort(plain(sort));
  if (skip) cur = cur.skip(skip);
  if (limit) cur = cur.limit(Math.abs(limit));
  return cur.all().map((p) => byPlain.get(p));
}

function project(docs, projection) {
  if (!projection || !Object.keys(projection).length) return docs;
  const out = new mingo.Aggregator([{ $project: plain(projection) }], {}).run(docs.map(plain));
  return out.map((d, i) => typed(d, hintFrom(docs[i], null)));
}

// resolves the positional "$" of an update path with the first array element that the query matched
function positional(u, p, filter) {
  const q = query(filter);
  const resolve = (key) => {
    const segs = key.split('.');
    const at = segs.indexOf('$');
    if (at < 0) return key;
    const arrPath = segs.slice(0, at);
    const arr = getPlainPath(p, arrPath.join('.'));
    let found = -1;
    if (Array.isArray(arr)) {
      for (let i = 0; i < arr.length && found < 0; i++) {
        const probe = { ...p }; // copies of the path down to the array, which holds only element i
        let cur = probe;
        for (let j = 0; j < arrPath.length - 1; j++) { cur[arrPath[j]] = { ...cur[arrPath[j]] }; cur = cur[arrPath[j]]; }
        cur[arrPath[arrPath.length - 1]] = [arr[i]];
        if (q.test(probe)) found = i;
      }
    }
    if (found < 0) fail(2, 'BadValue', 'The positional operator did not find the match needed from the query.');
    segs[at] = String(found);
    return segs.join('.');
  };
  const out = {};
  for (const op of Object.keys(u)) {
    if (!isDoc(u[op])) { out[op] = u[op]; continue; }
    out[op] = {};
    for (const k of Object.keys(u[op])) out[op][resolve(k)] = u[op][k];
  }
  return out;
}

const UPDATE_OPS = new Set(['$set', '$unset', '$inc', '$push', '$pull', '$pullAll', '$addToSet', '$pop', '$min', '$max',
  '$mul', '$rename', '$currentDate', '$bit', '$setOnInsert']);
const isOperatorUpdate = (u) => isDoc(u) && Object.keys(u).length > 0 && Object.keys(u).every((k) => k.startsWith('$'));

// returns the new typed document
function applyUpdate(oldDoc, u, { filter, arrayFilters, inserting, db }) {
  if (Array.isArray(u)) { // pipeline update
    const out = new mingo.Aggregator(plain(u), mingoOpts(db)).run([plain(oldDoc)])[0];
    const nd = typed(out, hintFrom(oldDoc, null));
    if (oldDoc._id !== undefined) nd._id = oldDoc._id;
    return nd;
  }
  if (!isOperatorUpdate(u)) { // replacement
    if (Object.keys(u).some((k) => k.startsWith('$'))) fail(9, 'FailedToParse', 'Unknown modifier in update');
    const { _id, ...rest } = u;
    if (_id !== undefined && oldDoc._id !== undefined && keyOf(plain(_id)) !== keyOf(plain(oldDoc._id)))
      fail(66, 'ImmutableField', "After applying the update, the (immutable) field '_id' was found to have been altered");
    return oldDoc._id !== undefined ? { _id: oldDoc._id, ...rest } : withId(u);
  }
  const p = plain(oldDoc);
  let pu = plain(u);
  if (!inserting) pu = positional(pu, p, filter);
  for (const op of Object.keys(pu)) {
    if (!UPDATE_OPS.has(op)) fail(9, 'FailedToParse', `Unknown modifier: ${op}. Expected a valid update modifier or pipeline-style update specified as an array`);
    if (op === '$setOnInsert') { if (inserting) mingo.update(p, { $set: pu[op] }); continue; }
    if (op === '$currentDate') {
      const set = {};
      for (const k of Object.keys(pu[op])) set[k] = new Date();
      mingo.update(p, { $set: set });
      continue;
    }
    mingo.update(p, { [op]: pu[op] }, plain(arrayFilters || []));
  }
  const nd = typed(p, hintFrom(oldDoc, u));
  if (oldDoc._id !== undefined && keyOf(p._id) !== keyOf(plain(oldDoc._id)))
    fail(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
  return nd;
}

// the document an upsert starts from: the equality conditions of its query
function upsertSeed(filter) {
  const seed = {};
  const add = (f) => {
    for (const k of Object.keys(f || {})) {
      if (k === '$and') { f[k].forEach(add); continue; }
      if (k.startsWith('$')) continue;
      let v = f[k];
      if (isDoc(v) && Object.keys(v).some((x) => x.startsWith('$'))) {
        if (v.$eq === undefined) continue;
        v = v.$eq;
      }
      const segs = k.split('.');
      let cur = seed;
      for (let i = 0; i < segs.length - 1; i++) cur = cur[segs[i]] = isDoc(cur[segs[i]]) ? cur[segs[i]] : {};
      cur[segs[segs.length - 1]] = v;
    }
  };
  add(filter);
  return seed;
}

function doUpsert(coll, filter, u, ctx) {
  let doc;
  if (Array.isArray(u) || isOperatorUpdate(u)) doc = applyUpdate(upsertSeed(filter), u, { ...ctx, inserting: true });
  else { const seed = upsertSeed(filter); doc = { ...u }; if (seed._id !== undefined && doc._id === undefined) doc._id = seed._id; }
  doc = withId(doc);
  checkUnique(coll, doc, null);
  coll.docs.push(doc);
  return doc;
}

function replaceDoc(coll, oldDoc, newDoc) {
  checkUnique(coll, newDoc, oldDoc);
  coll.docs[coll.docs.indexOf(oldDoc)] = newDoc;
}

// ---------------------------------------------------------------- cursors
function batchOf(docs, from, n) {
  const out = [];
  let size = 0;
  for (let i = from; i < docs.length && (n <= 0 || out.length < n); i++) {
    const s = BSON.calculateObjectSize(docs[i]);
    if (out.length && size + s > MAX_BSON - 1024 * 1024) break;
    size += s;
    out.push(docs[i]);
  }
  return out;
}

function cursorReply(ns, docs, batchSize, single) {
  const firstBatch = batchSize === 0 ? [] : batchOf(docs, 0, batchSize === undefined ? 101 : batchSize);
  let id = Long.ZERO;
  if (!single && firstBatch.length < docs.length) {
    id = Long.fromNumber(nextCursor++);
    cursors.set(id.toString(), { ns, docs, pos: firstBatch.length });
  }
  return { cursor: { firstBatch, id, ns }, ok: 1 };
}

// ---------------------------------------------------------------- SCRAM and users
const MECHS = {
  'SCRAM-SHA-1': { hash: 'sha1', len: 20, iter: 10000 },
  'SCRAM-SHA-256': { hash: 'sha256', len: 32, iter: 15000 },
};
function scramPassword(mech, user, pwd) {
  return mech === 'SCRAM-SHA-1' ? crypto.createHash('md5').update(`${user}:mongo:${pwd}`).digest('hex') : pwd.normalize('NFKC');
}
function makeCreds(user, pwd, mechanisms) {
  const creds = {};
  for (const mech of mechanisms) {
    const m = MECHS[mech];
    const salt = crypto.randomBytes(m.len === 20 ? 16 : 28);
    const salted = crypto.pbkdf2Sync(scramPassword(mech, user, pwd), salt, m.iter, m.len, m.hash);
    const clientKey = crypto.createHmac(m.hash, salted).update('Client Key').digest();
    creds[mech] = {
      salt, iter: m.iter,
      storedKey: crypto.createHash(m.hash).update(clientKey).digest(),
      serverKey: crypto.createHmac(m.hash, salted).update('Server Key').digest(),
    };
  }
  return creds;
}
function addUser(db, user, pwd, roles, mechanisms) {
  const id = `${db}.${user}`;
  if (users.has(id)) fail(51003, 'Location51003', `User "${user}@${db}" already exists`);
  const mechs = (mechanisms && mechanisms.length ? mechanisms : Object.keys(MECHS));
  for (const mm of mechs) if (!MECHS[mm]) fail(2, 'BadValue', `Unknown auth mechanism '${mm}'`);
  users.set(id, { user, db, roles: normRoles(roles, db), creds: makeCreds(user, pwd, mechs) });
}
function normRoles(roles, db) {
  return (roles || []).map((r) => (typeof r === 'string' ? { role: r, db } : { role: String(r.role), db: String(r.db) }));
}

const authFailed = () => fail(18, 'AuthenticationFailed', 'Authentication failed.');
const saslName = (s) => s.replace(/=2C/g, ',').replace(/=3D/g, '=');
function parseAttrs(s) {
  const o = {};
  for (const part of s.split(',')) { const i = part.indexOf('='); if (i > 0) o[part.slice(0, i)] = part.slice(i + 1); }
  return o;
}

function saslStart(conn, db, cmd) {
  const mech = String(cmd.mechanism);
  if (!MECHS[mech]) fail(2, 'BadValue', `Received authentication for mechanism ${mech} which is not enabled`);
  const payload = Buffer.from(cmd.payload.buffer).toString('utf8');
  const m = /^[ny](?:=[^,]*)?,(?:a=[^,]*)?,(.*)$/.exec(payload);
  if (!m) fail(17, 'ProtocolError', 'Invalid SCRAM client first message');
  const bare = m[1];
  const at = parseAttrs(bare);
  const user = users.get(`${db}.${saslName(at.n || '')}`);
  if (!user || !user.creds[mech]) authFailed();
  const cr = user.creds[mech];
  const nonce = at.r + crypto.randomBytes(24).toString('base64');
  const serverFirst = `r=${nonce},s=${cr.salt.toString('base64')},i=${cr.iter}`;
  const id = conn.nextConv++;
  conn.convs.set(id, { mech, user, bare, serverFirst, nonce, step: 1 });
  return { conversationId: new Int32(id), done: false, payload: new BSON.Binary(Buffer.from(serverFirst)), ok: 1 };
}

function saslContinue(conn, cmd) {
  const id = plain(cmd.conversationId);
  const cv = conn.convs.get(id);
  if (!cv) fail(17, 'ProtocolError', 'No SASL session state found');
  if (cv.step === 2) { conn.convs.delete(id); return { conversationId: new Int32(id), done: true, payload: new BSON.Binary(Buffer.alloc(0)), ok: 1 }; }
  const msg = Buffer.from(cmd.payload.buffer).toString('utf8');
  const at = parseAttrs(msg);
  const m = MECHS[cv.mech];
  const cr = cv.user.creds[cv.mech];
  conn.convs.delete(id);
  if (at.r !== cv.nonce || !at.p) authFailed();
  const withoutProof = msg.slice(0, msg.lastIndexOf(',p='));
  const authMsg = `${cv.bare},${cv.serverFirst},${withoutProof}`;
  const clientSig = crypto.createHmac(m.hash, cr.storedKey).update(authMsg).digest();
  const proof = Buffer.from(at.p, 'base64');
  if (proof.length !== clientSig.length) authFailed();
  const clientKey = Buffer.alloc(proof.length);
  for (let i = 0; i < proof.length; i++) clientKey[i] = proof[i] ^ clientSig[i];
  if (!crypto.createHash(m.hash).update(clientKey).digest().equals(cr.storedKey)) authFailed();
  const serverSig = crypto.createHmac(m.hash, cr.serverKey).update(authMsg).digest('base64');
  conn.auth.set(`${cv.user.db}.${cv.user.user}`, cv.user);
  const skip = cmd.options && plain(cmd.options).skipEmptyExchange;
  if (!skip) conn.convs.set(id, { ...cv, step: 2 });
  return { conversationId: new Int32(id), done: !!skip, payload: new BSON.Binary(Buffer.from(`v=${serverSig}`)), ok: 1 };
}

// ---------------------------------------------------------------- authorization
const NO_AUTH = new Set(['hello', 'ismaster', 'buildinfo', 'ping', 'saslstart', 'saslcontinue', 'getnonce', 'logout',
  'endsessions', 'connectionstatus', 'whatsmyuri', 'getlasterror', 'listcommands', 'killcursors']);
const USER_ADMIN = new Set(['createuser', 'dropuser', 'updateuser', 'grantrolestouser', 'revokerolesfromuser', 'dropallusersfromdatabase']);
const READ_ONLY = new Set(['find', 'getmore', 'aggregate', 'count', 'distinct', 'listindexes', 'listcollections', 'dbstats', 'collstats', 'usersinfo']);

function authorize(conn, name, db, cmdP) {
  if (NO_AUTH.has(name)) return;
  if (!conn.auth.size) fail(13, 'Unauthorized', `Command ${name} requires authentication`);
  const roles = [...conn.auth.values()].flatMap((u) => u.roles);
  const has = (pred) => roles.some(pred);
  if (has((r) => r.db === 'admin' && ['root', '__system'].includes(r.role))) return;
  if (name === 'listdatabases') return;
  if (name === 'usersinfo' && typeof cmdP.usersInfo === 'string' && conn.auth.has(`${db}.${cmdP.usersInfo}`)) return;
  let ok;
  if (USER_ADMIN.has(name) || name === 'usersinfo') {
    ok = has((r) => (r.db === 'admin' && r.role === 'userAdminAnyDatabase') || (r.db === db && ['userAdmin', 'dbOwner'].includes(r.role)));
  } else if (READ_ONLY.has(name)) {
    ok = has((r) => (r.db === 'admin' && /AnyDatabase$/.test(r.role)) || (r.db === db && ['read', 'readWrite', 'dbOwner', 'dbAdmin'].includes(r.role)));
  } else {
    ok = has((r) => (r.db === 'admin' && ['readWriteAnyDatabase', 'dbAdminAnyDatabase'].includes(r.role)) || (r.db === db && ['readWrite', 'dbOwner', 'dbAdmin'].includes(r.role)));
  }
  if (!ok) fail(13, 'Unauthorized', `not authorized on ${db} to execute command { ${name}: ... }`);
}

// ---------------------------------------------------------------- commands
let connectionCount = 0;

function helloReply(conn, cmdP, cmd, db) {
  const r = {
    helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: MAX_BSON, maxMessageSizeBytes: 48000000,
    maxWriteBatchSize: 100000, localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: conn.id,
    minWireVersion: 0, maxWireVersion: MAX_WIRE, readOnly: false, ok: 1,
  };
  if (cmdP.saslSupportedMechs) {
    const u = users.get(String(cmdP.saslSupportedMechs));
    if (u) r.saslSupportedMechs = Object.keys(u.creds);
  }
  if (cmd.speculativeAuthenticate) {
    const sa = cmd.speculativeAuthenticate;
    try { r.speculativeAuthenticate = saslStart(conn, sa.db || db, sa); delete r.speculativeAuthenticate.ok; } catch (e) { /* the driver then authenticates with saslStart */ }
  }
  return r;
}

const nsOf = (db, c) => `${db}.${c}`;
const collName = (cmdP) => String(cmdP[Object.keys(cmdP)[0]]);

const commands = {
  hello: (c) => helloReply(c.conn, c.p, c.cmd, c.db),
  ismaster: (c) => helloReply(c.conn, c.p, c.cmd, c.db),
  ping: () => ({ ok: 1 }),
  buildinfo: () => ({ version: '6.0.0', gitVersion: 'stand-in', versionArray: [6, 0, 0, 0], bits: 64, maxBsonObjectSize: MAX_BSON, storageEngines: ['memory'], ok: 1 }),
  getlasterror: () => ({ n: 0, err: null, ok: 1 }),
  getnonce: () => ({ nonce: crypto.randomBytes(8).toString('hex'), ok: 1 }),
  endsessions: () => ({ ok: 1 }),
  logout: (c) => { c.conn.auth.clear(); return { ok: 1 }; },
  whatsmyuri: (c) => ({ you: c.conn.remote, ok: 1 }),
  getparameter: () => ({ ok: 1 }),
  getcmdlineopts: () => ({ argv: ['mongod'], parsed: {}, ok: 1 }),
  listcommands: () => ({ commands: Object.fromEntries(Object.keys(commands).map((k) => [k, {}])), ok: 1 }),
  connectionstatus: (c) => ({
    authInfo: {
      authenticatedUsers: [...c.conn.auth.values()].map((u) => ({ user: u.user, db: u.db })),
      authenticatedUserRoles: [...c.conn.auth.values()].flatMap((u) => u.roles),
    }, ok: 1,
  }),
  saslstart: (c) => saslStart(c.conn, c.db, c.cmd),
  saslcontinue: (c) => saslContinue(c.conn, c.cmd),

  createuser: (c) => {
    if (c.p.pwd === undefined) fail(2, 'BadValue', 'Must provide a \'pwd\' field for all user documents, except those with \'$external\' as the user\'s source db');
    addUser(c.db, String(c.p.createUser), String(c.p.pwd), c.p.roles, c.p.mechanisms);
    return { ok: 1 };
  },
  updateuser: (c) => {
    const u = users.get(`${c.db}.${c.p.updateUser}`);
    if (!u) fail(11, 'UserNotFound', `User ${c.p.updateUser}@${c.db} not found`);
    if (c.p.roles) u.roles = normRoles(c.p.roles, c.db);
    if (c.p.pwd !== undefined) u.creds = makeCreds(u.user, String(c.p.pwd), c.p.mechanisms || Object.keys(u.creds));
    return { ok: 1 };
  },
  grantrolestouser: (c) => {
    const u = users.get(`${c.db}.${c.p.grantRolesToUser}`);
    if (!u) fail(11, 'UserNotFound', `Could not find user "${c.p.grantRolesToUser}" for db "${c.db}"`);
    u.roles.push(...normRoles(c.p.roles, c.db));
    return { ok: 1 };
  },
  dropuser: (c) => {
    if (!users.delete(`${c.db}.${c.p.dropUser}`)) fail(11, 'UserNotFound', `User '${c.p.dropUser}@${c.db}' not found`);
    return { ok: 1 };
  },
  dropallusersfromdatabase: (c) => {
    let n = 0;
    for (const [k, u] of users) if (u.db === c.db) { users.delete(k); n++; }
    return { n, ok: 1 };
  },
  usersinfo: (c) => {
    const spec = c.p.usersInfo;
    const wanted = (u) => {
      if (spec === 1 || spec === true) return u.db === c.db;
      const one = (s) => (typeof s === 'string' ? u.db === c.db && u.user === s : u.user === s.user && u.db === s.db);
      if (Array.isArray(spec)) return spec.some(one);
      if (isDoc(spec) && spec.forAllDBs) return true;
      return one(spec);
    };
    const list = [...users.values()].filter(wanted).map((u) => ({
      _id: `${u.db}.${u.user}`, userId: new BSON.UUID(), user: u.user, db: u.db, roles: u.roles, mechanisms: Object.keys(u.creds),
    }));
    return { users: list, ok: 1 };
  },

  listdatabases: (c) => {
    const names = new Set(['admin', ...dbs.keys()]);
    const databases = [...names].sort().map((name) => ({ name, sizeOnDisk: Long.fromNumber(8192), empty: !(dbs.get(name) && dbs.get(name).size) }));
    let out = databases;
    if (c.p.filter) out = query(c.p.filter).find(databases.map(plain)).all().map((d) => databases.find((x) => x.name === d.name));
    if (c.p.nameOnly) return { databases: out.map((d) => ({ name: d.name })), ok: 1 };
    return { databases: out, totalSize: Long.fromNumber(8192 * out.length), ok: 1 };
  },
  dropdatabase: (c) => { dbs.delete(c.db); return { dropped: c.db, ok: 1 }; },
  listcollections: (c) => {
    const d = dbs.get(c.db) || new Map();
    const infos = [...d.entries()].map(([name, coll]) => ({
      name, type: 'collection', options: {}, info: { readOnly: false, uuid: coll.uuid }, idIndex: { v: new Int32(2), key: { _id: new Int32(1) }, name: '_id_' },
    }));
    let out = infos;
    if (c.p.filter) { const q = query(c.p.filter); out = infos.filter((i) => q.test(plain(i))); }
    if (c.p.nameOnly) out = out.map((i) => ({ name: i.name, type: i.type }));
    return cursorReply(nsOf(c.db, '$cmd.listCollections'), out, c.p.cursor && c.p.cursor.batchSize);
  },
  create: (c) => {
    const name = collName(c.p);
    if (getColl(c.db, name, false)) fail(48, 'NamespaceExists', `Collection ${c.db}.${name} already exists.`);
    getColl(c.db, name, true);
    return { ok: 1 };
  },
  drop: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, false);
    if (!coll) fail(26, 'NamespaceNotFound', 'ns not found');
    dbs.get(c.db).delete(name);
    return { nIndexesWas: coll.indexes.length, ns: nsOf(c.db, name), ok: 1 };
  },
  createindexes: (c) => {
    const name = collName(c.p);
    const existed = !!getColl(c.db, name, false);
    const coll = getColl(c.db, name, true);
    const before = coll.indexes.length;
    for (const spec of c.cmd.indexes || []) {
      const ix = { v: new Int32(2), ...spec };
      if (ix.name === undefined) ix.name = Object.entries(plain(spec.key)).map(([k, v]) => `${k}_${v}`).join('_');
      ix.unique = plain(spec.unique) === true ? true : undefined;
      if (ix.unique === undefined) delete ix.unique;
      const same = coll.indexes.find((x) => x.name === ix.name);
      if (same) {
        if (keyOf(plain(same.key)) !== keyOf(plain(ix.key))) fail(86, 'IndexKeySpecsConflict', `An existing index has the same name as the requested index. Requested index: ${keyOf(plain(ix))}`);
        continue;
      }
      if (ix.unique) { // the existing documents must already satisfy it
        const trial = { indexes: [ix], docs: [], ns: coll.ns };
        for (const d of coll.docs) { checkUnique(trial, d, null); trial.docs.push(d); }
      }
      coll.indexes.push(ix);
    }
    return { numIndexesBefore: before, numIndexesAfter: coll.indexes.length, createdCollectionAutomatically: !existed, ok: 1 };
  },
  listindexes: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, false);
    if (!coll) fail(26, 'NamespaceNotFound', `ns does not exist: ${nsOf(c.db, name)}`);
    return cursorReply(nsOf(c.db, name), coll.indexes, c.p.cursor && c.p.cursor.batchSize);
  },
  dropindexes: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, false);
    if (!coll) fail(26, 'NamespaceNotFound', 'ns not found');
    const before = coll.indexes.length;
    const which = c.p.index;
    if (which === '*') coll.indexes = coll.indexes.filter((x) => x.name === '_id_');
    else {
      const i = coll.indexes.findIndex((x) => (typeof which === 'string' ? x.name === which : keyOf(plain(x.key)) === keyOf(which)));
      if (i < 0 || coll.indexes[i].name === '_id_') fail(27, 'IndexNotFound', `index not found with name [${which}]`);
      coll.indexes.splice(i, 1);
    }
    return { nIndexesWas: before, ok: 1 };
  },

  insert: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, true);
    const docs = c.cmd.documents || [];
    const ordered = c.p.ordered !== false;
    let n = 0;
    const writeErrors = [];
    for (let i = 0; i < docs.length; i++) {
      try {
        const d = withId(docs[i]);
        checkUnique(coll, d, null);
        coll.docs.push(d);
        n++;
      } catch (e) {
        if (!(e instanceof CmdError)) throw e;
        writeErrors.push({ index: i, code: e.code, errmsg: e.message });
        if (ordered) break;
      }
    }
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },
  update: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, true);
    const ordered = c.p.ordered !== false;
    let n = 0, nModified = 0;
    const upserted = [], writeErrors = [];
    const ups = c.cmd.updates || [];
    for (let i = 0; i < ups.length; i++) {
      const s = ups[i];
      const sp = plain({ multi: s.multi, upsert: s.upsert });
      try {
        const hits = select(coll, s.q, null, 0, sp.multi ? 0 : 1);
        if (!hits.length) {
          if (sp.upsert) {
            const d = doUpsert(coll, s.q, s.u, { filter: s.q, arrayFilters: s.arrayFilters, db: c.db });
            n++;
            upserted.push({ index: i, _id: d._id });
          }
          continue;
        }
        for (const old of hits) {
          const nd = applyUpdate(old, s.u, { filter: s.q, arrayFilters: s.arrayFilters, db: c.db });
          n++;
          if (BSON.serialize(nd).compare(BSON.serialize(old)) !== 0) { replaceDoc(coll, old, nd); nModified++; }
        }
      } catch (e) {
        if (!(e instanceof CmdError)) throw e;
        writeErrors.push({ index: i, code: e.code, errmsg: e.message });
        if (ordered) break;
      }
    }
    const r = { n, nModified };
    if (upserted.length) r.upserted = upserted;
    if (writeErrors.length) r.writeErrors = writeErrors;
    r.ok = 1;
    return r;
  },
  delete: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, false);
    let n = 0;
    for (const s of c.cmd.deletes || []) {
      if (!coll) continue;
      const hits = select(coll, s.q, null, 0, plain(s.limit) === 1 ? 1 : 0);
      const gone = new Set(hits);
      coll.docs = coll.docs.filter((d) => !gone.has(d));
      n += hits.length;
    }
    return { n, ok: 1 };
  },
  findandmodify: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, true);
    const p = c.p;
    const hit = select(coll, c.cmd.query, c.cmd.sort, 0, 1)[0];
    let value = null;
    const leo = { n: 0, updatedExisting: false };
    if (p.remove) {
      if (hit) { coll.docs.splice(coll.docs.indexOf(hit), 1); value = hit; leo.n = 1; }
      delete leo.updatedExisting;
    } else if (c.cmd.update === undefined) {
      fail(9, 'FailedToParse', 'Either an update or remove=true must be specified');
    } else if (hit) {
      const nd = applyUpdate(hit, c.cmd.update, { filter: c.cmd.query, arrayFilters: c.cmd.arrayFilters, db: c.db });
      replaceDoc(coll, hit, nd);
      value = p.new ? nd : hit;
      leo.n = 1; leo.updatedExisting = true;
    } else if (p.upsert) {
      const d = doUpsert(coll, c.cmd.query, c.cmd.update, { filter: c.cmd.query, arrayFilters: c.cmd.arrayFilters, db: c.db });
      value = p.new ? d : null;
      leo.n = 1; leo.upserted = d._id;
    }
    if (value && c.cmd.fields) value = project([value], c.cmd.fields)[0];
    return { lastErrorObject: leo, value, ok: 1 };
  },

  find: (c) => {
    const name = collName(c.p);
    const coll = getColl(c.db, name, false);
    const limit = c.p.limit || 0;
    let docs = select(coll, c.cmd.filter, c.cmd.sort, c.p.skip || 0, limit);
    docs = project(docs, c.cmd.projection);
    const single = c.p.singleBatch || limit < 0;
    let bs = c.p.batchSize;
    if (limit && (bs === undefined || bs > Math.abs(limit))) bs = Math.abs(limit);
    return cursorReply(nsOf(c.db, name), docs, bs, single);
  },
  getmore: (c) => {
    const key = bt(c.cmd.getMore) === 'Long' ? c.cmd.getMore.toString() : String(c.p.getMore);
    const cur = cursors.get(key);
    const ns = nsOf(c.db, c.p.collection);
    if (!cur) fail(43, 'CursorNotFound', `cursor id ${key} not found`);
    const batch = batchOf(cur.docs, cur.pos, c.p.batchSize || 0);
    cur.pos += batch.length;
    let id = Long.fromString(key);
    if (cur.pos >= cur.docs.length) { cursors.delete(key); id = Long.ZERO; }
    return { cursor: { nextBatch: batch, id, ns: cur.ns || ns }, ok: 1 };
  },
  killcursors: (c) => {
    const killed = [], notFound = [];
    for (const id of c.cmd.cursors || []) (cursors.delete(id.toString()) ? killed : notFound).push(id);
    return { cursorsKilled: killed, cursorsNotFound: notFound, cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },
  aggregate: (c) => {
    const target = c.p.aggregate;
    const pipeline = c.cmd.pipeline || [];
    let source = [];
    let name = '$cmd.aggregate';
    let coll = null;
    if (typeof target === 'string') { name = target; coll = getColl(c.db, target, false); source = coll ? coll.docs : []; }
    const plains = source.map(plain);
    const byPlain = new Map(plains.map((p, i) => [p, source[i]]));
    const pp = plain(pipeline);
    const last = pp[pp.length - 1];
    const outStage = last && (last.$out !== undefined || last.$merge !== undefined) ? pp.pop() : null;
    let result;
    try {
      result = new mingo.Aggregator(pp, mingoOpts(c.db)).run(plains);
    } catch (e) {
      fail(e.code || 40324, 'Location40324', `aggregate: ${e.message}`);
    }
    const docs = result.map((d) => byPlain.get(d) || typed(d, null));
    if (outStage) {
      const spec = outStage.$out !== undefined ? outStage.$out : outStage.$merge.into;
      const outDb = typeof spec === 'string' ? c.db : spec.db || c.db;
      const outName = typeof spec === 'string' ? spec : spec.coll;
      const oc = getColl(outDb, outName, true);
        oc.docs = docs.map((d) => withId(cloneTyped(d)));
      return cursorReply(nsOf(c.db, name), [], 0);
    }
    const cur = c.p.cursor || {};
    return cursorReply(nsOf(c.db, name), docs, cur.batchSize);
  },
  count: (c) => {
    const name = collName(c.p);
    const n = select(getColl(c.db, name, false), c.cmd.query, null, c.p.skip || 0, c.p.limit || 0).length;
    return { n, ok: 1 };
  },
  distinct: (c) => {
    const name = collName(c.p);
    const docs = select(getColl(c.db, name, false), c.cmd.query, null, 0, 0);
    const seen = new Map();
    const collect = (v) => {
      if (v === undefined) return;
      if (Array.isArray(v)) { v.forEach((x) => { if (!Array.isArray(x)) collect(x); }); return; }
      const k = keyOf(plain(v));
      if (!seen.has(k)) seen.set(k, v);
    };
    const walk = (v, segs) => {
      if (!segs.length) { collect(v); return; }
      if (Array.isArray(v)) { v.forEach((x) => walk(x, segs)); return; }
      if (isDoc(v)) walk(v[segs[0]], segs.slice(1));
    };
    for (const d of docs) walk(d, String(c.p.key).split('.'));
    return { values: [...seen.values()], ok: 1 };
  },
  dbstats: (c) => {
    const d = dbs.get(c.db) || new Map();
    return { db: c.db, collections: d.size, objects: [...d.values()].reduce((a, x) => a + x.docs.length, 0), ok: 1 };
  },
  collstats: (c) => {
    const coll = getColl(c.db, collName(c.p), false);
    return { ns: nsOf(c.db, collName(c.p)), count: coll ? coll.docs.length : 0, nindexes: coll ? coll.indexes.length : 0, ok: 1 };
  },
};

function runCommand(conn, db, cmd) {
  const name0 = Object.keys(cmd)[0];
  const name = (name0 || '').toLowerCase();
  const p = plain(cmd);
  try {
    const fn = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
    if (!fn) fail(59, 'CommandNotFound', `no such command: '${name0}'`);
    authorize(conn, name, db, p);
    const r = fn({ conn, db, cmd, p });
    if (VERBOSE) console.log(`[${conn.id}] ${db}.${name0} ok`);
    return r;
  } catch (e) {
    if (e instanceof CmdError) {
      if (VERBOSE || e.code !== 59) console.log(`[${conn.id}] ${db}.${name0} error ${e.code} ${e.message}`);
      return { ok: 0, errmsg: e.message, code: e.code, codeName: e.codeName };
    }
    console.log(`[${conn.id}] ${db}.${name0} internal error`, e && e.stack);
    return { ok: 0, errmsg: String(e && e.message), code: 1, codeName: 'InternalError' };
  }
}

// ---------------------------------------------------------------- wire protocol
let requestIds = 1;
function header(len, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(len, 0); h.writeInt32LE(requestIds++, 4); h.writeInt32LE(responseTo, 8); h.writeInt32LE(opCode, 12);
  return h;
}
function encode(doc) { return BSON.serialize(toWire(doc), { ignoreUndefined: true }); }

function replyMsg(responseTo, doc) {
  const body = encode(doc);
  const flags = Buffer.alloc(5); // flagBits 0, section kind 0
  return Buffer.concat([header(16 + 5 + body.length, responseTo, OP_MSG), flags, body]);
}
function replyLegacy(responseTo, doc) {
  const body = encode(doc);
  const fixed = Buffer.alloc(20); // responseFlags, cursorID (8), startingFrom, numberReturned
  fixed.writeInt32LE(1, 16);
  return Buffer.concat([header(16 + 20 + body.length, responseTo, OP_REPLY), fixed, body]);
}

function cstring(buf, at) { const end = buf.indexOf(0, at); return [buf.toString('utf8', at, end), end + 1]; }

function handleMessage(conn, msg) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  if (opCode === OP_MSG) {
    const flags = msg.readUInt32LE(16);
    const end = msg.length - ((flags & 1) ? 4 : 0);
    let at = 20;
    let cmd = null;
    const seqs = {};
    while (at < end) {
      const kind = msg[at++];
      if (kind === 0) {
        const len = msg.readInt32LE(at);
        cmd = BSON.deserialize(msg.subarray(at, at + len), DESER);
        at += len;
      } else if (kind === 1) {
        const len = msg.readInt32LE(at);
        const stop = at + len;
        const [id, next] = cstring(msg, at + 4);
        let p = next;
        const docs = [];
        while (p < stop) { const dl = msg.readInt32LE(p); docs.push(BSON.deserialize(msg.subarray(p, p + dl), DESER)); p += dl; }
        seqs[id] = docs;
        at = stop;
      } else throw new Error(`unknown OP_MSG section kind ${kind}`);
    }
    Object.assign(cmd, seqs);
    const db = cmd.$db || 'admin';
    const reply = runCommand(conn, db, cmd);
    if (!(flags & 2)) conn.socket.write(replyMsg(requestId, reply)); // moreToCome: no reply
  } else if (opCode === OP_QUERY) {
    let at = 20;
    const [ns, next] = cstring(msg, at);
    at = next + 8; // numberToSkip, numberToReturn
    const len = msg.readInt32LE(at);
    let cmd = BSON.deserialize(msg.subarray(at, at + len), DESER);
    if (cmd.$query) cmd = cmd.$query;
    const db = ns.split('.')[0];
    if (!ns.endsWith('.$cmd')) { conn.socket.write(replyLegacy(requestId, { $err: 'OP_QUERY is no longer supported', code: 5739101, ok: 0 })); return; }
    conn.socket.write(replyLegacy(requestId, runCommand(conn, db, cmd)));
  } else {
    console.log(`[${conn.id}] unsupported opCode ${opCode}`);
    conn.socket.destroy();
  }
}

function serve(socket) {
  const conn = { id: ++connectionCount, socket, auth: new Map(), convs: new Map(), nextConv: 1, remote: `${socket.remoteAddress}:${socket.remotePort}` };
  let buf = Buffer.alloc(0);
  socket.setNoDelay(true);
  socket.on('data', (chunk) => {
    buf = buf.length ? Buffer.concat([buf, chunk]) : chunk;
    while (buf.length >= 4) {
      const len = buf.readInt32LE(0);
      if (buf.length < len) break;
      const msg = buf.subarray(0, len);
      buf = buf.subarray(len);
      try { handleMessage(conn, msg); } catch (e) { console.log(`[${conn.id}] bad message`, e && e.stack); socket.destroy(); return; }
    }
  });
  socket.on('error', () => {});
}

// ---------------------------------------------------------------- start
if (process.env.MONGO_ADMIN_USER) {
  addUser('admin', process.env.MONGO_ADMIN_USER, process.env.MONGO_ADMIN_PASSWORD || '', [{ role: 'root', db: 'admin' }]);
}
const server = net.createServer(serve);
server.listen(PORT, '127.0.0.1', () => console.log(`MongoDB stand-in listening on 127.0.0.1:${PORT}`));
process.on('SIGTERM', () => process.exit(0));
process.on('SIGINT', () => process.exit(0));
