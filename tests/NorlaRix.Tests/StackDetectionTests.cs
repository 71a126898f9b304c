/*
 * Checks stack detection on small repositories written by TestHost.Repo: Detect runs
 * IStackDetector.AnalyzeDeepAsync on the folder and wraps the report in a StackSymbolOverlay. The
 * tests assert the report's language, frameworks, endpoints, page routes, entities and state
 * stores, and the overlay's answers about entry, router, store and template files and file roles.
 * Where a role depends on a symbol, Indexed indexes the folder and fetches the type, combining the
 * overlay with the code index.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Tests;

public class StackDetectionTests
{
    private static readonly ServiceProvider Services = TestHost.Services();

    private static (StackReport Report, StackSymbolOverlay Overlay, string Root) Detect(Dictionary<string, string> files)
    {
        var root = TestHost.Repo(files);
        var report = Services.GetRequiredService<IStackDetector>().AnalyzeDeepAsync(root).GetAwaiter().GetResult();
        return (report, StackSymbolOverlay.From(report), root);
    }

    /// <summary>The indexed type named <paramref name="name"/> in <paramref name="root"/>.</summary>
    private static CodeSymbol Indexed(string root, string name)
    {
        // Indexes the whole repository on each call, into the store its root resolves to, before
        // looking the name up.
        var factory = Services.GetRequiredService<ISymbolStoreFactory>();
        using var store = factory.Open(factory.ResolveStorePath(root));
        Services.GetRequiredService<ICodeIndexService>().IndexRepository(root, store);
        // Single throws unless exactly one definition of that name is a type or module, so a
        // fixture must not declare the name twice.
        return store.FindDefinitions(name).Single(s => SymbolKindRules.IsTypeOrModule(s.Kind));
    }

    [Fact]
    public void ExpressWithVueAndPinia()
    {
        // Express routes in server.js, a Vue app with a Pinia store whose id is 'cart', a router
        // file and a file named with the .controller suffix.
        var (r, overlay, root) = Detect(new()
        {
            ["package.json"] = """{ "name": "shop", "dependencies": { "express": "^4.19.0", "vue": "^3.4.0", "pinia": "^2.1.0" } }""",
            ["server.js"] = "const express = require('express');\nconst app = express();\napp.get('/api/users', listUsers);\nfunction listUsers(req, res) { res.json([]); }\napp.listen(3000);\n",
            ["src/main.js"] = "import { createApp } from 'vue';\nimport { createPinia } from 'pinia';\nimport App from './App.vue';\ncreateApp(App).use(createPinia()).mount('#app');\n",
            ["src/App.vue"] = "<template><div/></template>\n<script setup>\nimport { useCartStore } from './stores/cart';\nconst cart = useCartStore();\n</script>\n",
            ["src/stores/cart.js"] = "import { defineStore } from 'pinia';\nexport const useCartStore = defineStore('cart', { state: () => ({ items: [] }) });\n",
            ["src/router/index.js"] = "import { createRouter } from 'vue-router';\nexport default createRouter({ routes: [] });\n",
            ["src/users.controller.js"] = "export function list() { return []; }\n",
        });
        Assert.Equal("JavaScript", r.Language);
        Assert.Contains("Express", r.Frameworks);
        Assert.Contains("Vue", r.Frameworks);
        // app.get('/api/users', ...) in server.js must surface as a GET endpoint on that route.
        Assert.Contains(r.Endpoints, e => e.HttpMethod == "GET" && e.Route == "/api/users");
        // The store takes its name from the defineStore id 'cart', not from the useCartStore
        // export.
        Assert.Contains(r.StateArtifacts, s => s.Kind == "store" && s.Name == "cart" && s.Library == "Pinia");
        Assert.True(overlay.IsEntryFile(Path.Combine(root, "server.js")));
        Assert.True(overlay.IsRouterFile(Path.Combine(root, "src/router/index.js")));
        Assert.True(overlay.IsStoreFile(Path.Combine(root, "src/stores/cart.js")));
        // main.js imports pinia and calls createPinia but defines no store, so it is not a store
        // file.
        Assert.False(overlay.IsStoreFile(Path.Combine(root, "src/main.js")));
        // The role comes from the .controller suffix in the file name; the tuple's middle value is
        // false here.
        Assert.Equal((SymbolRole.Controller, false, ".controller"), overlay.FileRole(Path.Combine(root, "src/users.controller.js")));
        // A file named controller.js alone gets no role.
        Assert.Null(overlay.FileRole(Path.Combine(root, "src/controller.js")));
    }

    [Fact]
    public void NuxtWithPrisma()
    {
        // A Nuxt project with file-based pages, a handler under server/api and a Prisma schema of
        // two related models.
        var (r, overlay, root) = Detect(new()
        {
            ["package.json"] = """{ "name": "site", "dependencies": { "nuxt": "^3.11.0", "@prisma/client": "^5.10.0" }, "devDependencies": { "prisma": "^5.10.0" } }""",
            ["nuxt.config.ts"] = "export default defineNuxtConfig({});\n",
            ["app.vue"] = "<template><NuxtPage/></template>\n",
            ["pages/index.vue"] = "<template><h1>Home</h1></template>\n",
            ["pages/users/[id].vue"] = "<template><h1>User</h1></template>\n",
            ["server/api/users.get.ts"] = "export default defineEventHandler(() => []);\n",
            ["prisma/schema.prisma"] = "model User {\n  id    Int    @id @default(autoincrement())\n  email String @unique\n  posts Post[]\n}\n\nmodel Post {\n  id       Int  @id\n  author   User @relation(fields: [authorId], references: [id])\n  authorId Int\n}\n",
        });
        Assert.Contains("Nuxt", r.Frameworks);
        // The /api/users route comes from the path server/api/users.get.ts, with the .get part
        // left out of the route.
        Assert.Contains(r.Endpoints, e => e.Route == "/api/users" && e.SourceFile.EndsWith("users.get.ts"));
        // The bracketed [id] segment of pages/users/[id].vue becomes the :id parameter.
        Assert.Contains(r.PageRoutes, p => p.Path == "/users/:id");
        // Prisma models become entities carrying their field names, so User lists email.
        Assert.Contains(r.Entities, e => e.Name == "User" && e.Source == "Prisma" && e.Fields.Contains("email"));
        Assert.Contains(r.Entities, e => e.Name == "Post");
        Assert.True(overlay.IsEntryFile(Path.Combine(root, "nuxt.config.ts")));
    }

    [Fact]
    public void SpringApplication()
    {
        var (r, overlay, root) = Detect(new()
        {
            ["pom.xml"] = "<project><dependencies><dependency><groupId>org.springframework.boot</groupId><artifactId>spring-boot-starter-web</artifactId></dependency><dependency><groupId>org.springframework.boot</groupId><artifactId>spring-boot-starter-data-jpa</artifactId></dependency></dependencies></project>\n",
            ["src/main/java/demo/Application.java"] = "package demo;\n\nimport org.springframework.boot.autoconfigure.SpringBootApplication;\n\n@SpringBootApplication\npublic class Application {\n    public static void main(String[] args) { }\n}\n",
            ["src/main/java/demo/UserController.java"] = "package demo;\n\nimport org.springframework.web.bind.annotation.*;\n\n@RestController\n@RequestMapping(\"/users\")\npublic class UserController {\n    @GetMapping(\"/{id}\")\n    public User get(@PathVariable long id) { return null; }\n}\n",
            ["src/main/java/demo/User.java"] = "package demo;\n\nimport jakarta.persistence.*;\n\n@Entity\npublic class User {\n    @Id\n    private Long id;\n    @Column\n    private String email;\n}\n",
        });
        Assert.Equal("Java", r.Language);
        Assert.Contains("Spring Boot", r.Frameworks);
        // The class's @RequestMapping("/users") and the method's @GetMapping("/{id}") combine into
        // GET /users/:id, the brace parameter rewritten in colon form.
        Assert.Contains(r.Endpoints, e => e.HttpMethod == "GET" && e.Route == "/users/:id");
        Assert.Contains(r.Entities, e => e.Name == "User" && e.Fields.Contains("email"));
        // With fileNameFallback false, the Controller role has to come from the code, not from the
        // name ending in Controller.
        Assert.Equal(SymbolRole.Controller, overlay.RoleOf(Indexed(root, "UserController"), fileNameFallback: false));
        // @Entity marks User as an entity and @SpringBootApplication marks Application as the
        // entry.
        Assert.Equal(SymbolRole.Entity, overlay.AnnotationRole(Indexed(root, "User")));
        Assert.Equal(SymbolRole.Entry, overlay.AnnotationRole(Indexed(root, "Application")));
    }

    [Fact]
    public void DjangoApplication()
    {
        // A Django project whose settings name shop.urls as the URL configuration, with one path,
        // one view, one model and a template.
        var (r, overlay, root) = Detect(new()
        {
            ["requirements.txt"] = "Django==5.0\n",
            ["manage.py"] = "import os\nimport sys\n\ndef main():\n    from django.core.management import execute_from_command_line\n    execute_from_command_line(sys.argv)\n",
            ["shop/settings.py"] = "INSTALLED_APPS = ['shop']\nROOT_URLCONF = 'shop.urls'\n",
            ["shop/urls.py"] = "from django.urls import path\nfrom . import views\n\nurlpatterns = [\n    path('users/', views.user_list),\n]\n",
            ["shop/views.py"] = "from django.http import JsonResponse\n\ndef user_list(request):\n    return JsonResponse([], safe=False)\n",
            ["shop/models.py"] = "from django.db import models\n\nclass Customer(models.Model):\n    name = models.CharField(max_length=100)\n",
            ["shop/templates/shop/list.html"] = "<ul></ul>\n",
        });
        Assert.Equal("Python", r.Language);
        Assert.Contains("Django", r.Frameworks);
        // path('users/', ...) is reported as /users: a leading slash is added and the trailing one
        // dropped.
        Assert.Contains(r.Endpoints, e => e.Route == "/users");
        Assert.Contains(r.Entities, e => e.Name == "Customer" && e.Fields.Contains("name"));
        Assert.True(overlay.IsEntryFile(Path.Combine(root, "manage.py")));
        Assert.True(overlay.IsRouterFile(Path.Combine(root, "shop/urls.py")));
        Assert.True(overlay.IsPythonTemplate(Path.Combine(root, "shop/templates/shop/list.html")));
        Assert.Equal(SymbolRole.Entity, overlay.BaseRole(Indexed(root, "Customer")));
    }

    [Fact]
    public void AnHttp4sClientIsNoApiServer()
    {
        // Only the http4s client library is declared, next to a Scala object with no routes.
        var (r, _, _) = Detect(new()
        {
            ["build.sbt"] = "libraryDependencies += \"org.http4s\" %% \"http4s-ember-client\" % \"0.23.27\"\n",
            ["src/main/scala/Main.scala"] = "object Main { def main(a: Array[String]): Unit = () }\n",
        });
        Assert.Contains("http4s", r.Frameworks);
        // The framework is still listed, but the surface is exactly ApiClient, with no server
        // surface.
        Assert.Equal(ProjectSurface.ApiClient, r.Surfaces);
    }

    [Fact]
    public void AnEmptyFolderGivesAnEmptyReport()
    {
        // No files at all: the report is empty, has no endpoints, and the overlay calls no path a
        // store file.
        var (r, overlay, root) = Detect(new());
        Assert.True(r.IsEmpty);
        Assert.Empty(r.Endpoints);
        Assert.False(overlay.IsStoreFile(Path.Combine(root, "x.js")));
    }
}
