/*
 * Runs one operation per command-line verb. The first argument picks the verb, and each case
 * checks the exact argument count before passing the rest in order. A success prints the result
 * and returns 0. A wrong count or an unknown verb falls out of the switch to the usage text and
 * exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static partial class Program
{
    /// <summary>Linha de comando: um verbo por operacao, os argumentos na ordem da funcao.</summary>
    static int Run(string[] args)
    {
        int n = args.Length;
        switch (args[0].ToLowerInvariant())
        {
            case "build":          // como Gui.DoBuild: os dois builds, mesmos arquivos, mesma saida
                if (n != 4) break;
                Cpk[] cpks = OpenCpks(args[1]);
                // Both builds reuse the one opened cpks array, and their two results print on one
                // line joined by "; ".
                Console.WriteLine(Build(cpks, args[2], args[3]) + "; " + BuildModels(cpks, args[2], args[3]));
                return 0;
            case "shaders":
                if (n != 3) break;
                Console.WriteLine(ExtractShaders(OpenCpks(args[1]), args[2]));
                return 0;
            case "swap":
                if (n != 4 && n != 5) break;
                Directory.CreateDirectory(args[3]);   // swap.txt e gravado mesmo sem nenhum par
                // The optional fifth argument names the directory and defaults to CHARA.
                Swap(OpenCpks(args[1]), args[2], args[3], n == 5 ? args[4] : "CHARA");
                return 0;
            case "importobj":
                if (n != 5) break;
                ImportObj(OpenCpks(args[1]), args[2], args[3], args[4]);
                return 0;
            case "preview":
                if (n != 5) break;
                Outfit.PreviewFiles(args[1], args[2], args[3], args[4]);
                return 0;
            case "outfit":
                if (n < 5) break;
                var opt = new Dictionary<string, string>();
                // Options start after the four fixed arguments, so with n == 5 the dictionary
                // stays empty.
                for (int i = 5; i < n; i++)
                {
                    int eq = args[i].IndexOf('=');
                    // eq <= 0 rejects both a missing '=' and an empty key such as "=x". A repeated
                    // key keeps its last value.
                    if (eq <= 0) { Console.WriteLine("opcao sem '=': " + args[i]); return 1; }
                    opt[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
                }
                Console.WriteLine(Outfit.Build(OpenCpks(args[1]), args[2], args[3], args[4], Console.WriteLine, opt));
                return 0;
        }
        string exe = AppDomain.CurrentDomain.FriendlyName;
        Console.WriteLine(
            "uso: " + exe + "                (sem parametros: interface grafica)\n" +
            "     " + exe + " build     MIDIA PNGS SAIDA\n" +
            "     " + exe + " shaders   MIDIA SAIDA\n" +
            "     " + exe + " swap      MIDIA ALVO=FONTE[,ALVO=FONTE...] PASTA_MOD [DIR=CHARA]\n" +
            "     " + exe + " importobj MIDIA DIR/MODELO PASTA_OBJ PASTA_MOD\n" +
            "     " + exe + " preview   MDV MDP ATLAS.png SAIDA.png\n" +
            "     " + exe + " outfit    MIDIA BASE ARQUIVO(.fbx|.obj) SAIDA [chave=valor ...]\n" +
            "MIDIA: pasta com layer1.cpk/layer2.cpk ou com a ISO do jogo");
        return 1;
    }
}
