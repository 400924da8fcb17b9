function saudar() {
    window.external.ComandoExecutar('Saudar', document.getElementById('nome').value);
}

// Chamada pelo formulário com o resultado do comando Saudar, em JSON: { Resultado, Erro }
function Saudar(json) {
    var r = JSON.parse(json);
    document.getElementById('resposta').innerText = r.Erro || r.Resultado;
}

// Chamada pelo formulário quando um comando usa HTMLScriptExecutar
function ComandoResultadoProcessar(json, acao) {
    document.getElementById('resposta').innerText = acao + ': ' + json;
}
