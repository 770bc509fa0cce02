// Stand-in MCP server for tests and local runs: a stdio server (newline-delimited JSON-RPC, no
// packages) whose tools answer from the sample tariff beside it, computing from their arguments.
const fs = require('fs');
const path = require('path');
const readline = require('readline');

const VAT = 15; // Saudi VAT, in percent, charged on the customs value plus the duty
const file = process.env.TARIFF_FILE || path.join(__dirname, 'tariff.jsonc');
// The tariff file opens with comment lines, which JSON itself does not allow.
const tariff = JSON.parse(fs.readFileSync(file, 'utf8').split('\n').filter(l => !l.trim().startsWith('//')).join('\n'));

const digits = code => String(code ?? '').replace(/\D/g, '');
// The headings a code names: those it is the start of ("0401" gives every 0401 line), or else the one whose code starts it ("0401209000" gives 0401.20).
const matching = code => {
  const d = digits(code);
  if (d.length < 2) return [];
  const under = tariff.filter(t => digits(t.code).startsWith(d));
  return under.length > 0 ? under : tariff.filter(t => d.startsWith(digits(t.code))).slice(0, 1);
};
const line = t => `HS ${t.code}: ${t.description}. Customs duty ${t.duty}%.`;
const money = n => n.toLocaleString('en-US', { maximumFractionDigits: 2 });

// Each tool gives back its answer's text, or throws an Error whose message is its error answer.
const tools = {
  hs_lookup: {
    description: 'The Saudi customs tariff headings an HS code names, with their descriptions and duty rates. Give 2 to 10 digits; dots and spaces are ignored.',
    properties: { code: { type: 'string', description: 'An HS code, e.g. 0401.20 or 0804' } },
    required: ['code'],
    run: ({ code }) => {
      const found = matching(code);
      if (found.length === 0) throw new Error(`No tariff heading matches HS ${code}.`);
      return found.map(line).join('\n');
    },
  },
  hs_search: {
    description: 'Finds tariff headings whose description holds every given word, to find a product\'s HS code.',
    properties: { words: { type: 'string', description: 'Words for the product, e.g. "milk powder"' } },
    required: ['words'],
    run: ({ words }) => {
      const wanted = String(words ?? '').toLowerCase().split(/\s+/).filter(Boolean);
      const found = tariff.filter(t => wanted.every(w => t.description.toLowerCase().includes(w)));
      if (wanted.length === 0 || found.length === 0) throw new Error(`No tariff heading is described by “${words}”.`);
      return found.map(line).join('\n');
    },
  },
  duty_estimate: {
    description: 'Works out the customs duty and import VAT on a shipment: the duty at the heading\'s rate on the customs value, then VAT on the value plus duty.',
    properties: {
      code: { type: 'string', description: 'The HS code of the goods' },
      customs_value: { type: 'number', description: 'The customs (CIF) value in Saudi riyals' },
    },
    required: ['code', 'customs_value'],
    run: ({ code, customs_value }) => {
      const [heading] = matching(code);
      if (!heading) throw new Error(`No tariff heading matches HS ${code}.`);
      const value = Number(customs_value);
      if (!Number.isFinite(value) || value < 0) throw new Error('customs_value must be a number of riyals, 0 or more.');
      const duty = value * heading.duty / 100;
      const vat = (value + duty) * VAT / 100;
      return `${line(heading)}\nCustoms value: SAR ${money(value)}\nDuty at ${heading.duty}%: SAR ${money(duty)}\n`
        + `VAT at ${VAT}% on SAR ${money(value + duty)}: SAR ${money(vat)}\nTotal to pay at the border: SAR ${money(duty + vat)}`;
    },
  },
};

const send = message => process.stdout.write(JSON.stringify({ jsonrpc: '2.0', ...message }) + '\n');

const methods = {
  initialize: params => ({
    protocolVersion: params?.protocolVersion ?? '2025-06-18',
    capabilities: { tools: {} },
    serverInfo: { name: 'trade-data', version: '1.0.0' },
    instructions: 'Use hs_search to find a product\'s HS code, hs_lookup for a code\'s duty rate, and duty_estimate for the duty and VAT on a shipment. The tariff is a small sample.',
  }),
  ping: () => ({}),
  'tools/list': () => ({
    // Extra arguments, such as the title the assistant adds, are allowed and ignored.
    tools: Object.entries(tools).map(([name, t]) => ({
      name, description: t.description, inputSchema: { type: 'object', properties: t.properties, required: t.required },
    })),
  }),
  'tools/call': params => {
    const tool = tools[params?.name];
    if (!tool) throw Object.assign(new Error(`Unknown tool: ${params?.name}`), { code: -32602 });
    try {
      return { content: [{ type: 'text', text: tool.run(params.arguments ?? {}) }], isError: false };
    } catch (error) {
      return { content: [{ type: 'text', text: error.message }], isError: true };
    }
  },
};

readline.createInterface({ input: process.stdin }).on('line', text => {
  if (!text.trim()) return;
  let message;
  try { message = JSON.parse(text); } catch { return send({ id: null, error: { code: -32700, message: 'Parse error' } }); }
  // A notification (no id), such as notifications/initialized, gets no answer.
  if (message.id === undefined || message.id === null) return;
  const method = methods[message.method];
  if (!method) return send({ id: message.id, error: { code: -32601, message: `Method not found: ${message.method}` } });
  try {
    send({ id: message.id, result: method(message.params) });
  } catch (error) {
    send({ id: message.id, error: { code: error.code ?? -32603, message: error.message } });
  }
});
